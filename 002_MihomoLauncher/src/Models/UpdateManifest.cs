namespace MihomoLauncher.Models
{
    /// <summary>Манифест обновлений; его поля — задача обновлений.</summary>
    public class UpdateManifest
    {
    }
}
