using System.Runtime.Serialization;

namespace MihomoLauncher.Models
{
    /// <summary>Манифест обновлений (URL — manifest= в Data\update.txt), JSON:
    /// {
    ///   "app_version": "1.2.0",        "app_zip": "https://…/MihomoLauncher.zip",   // в корне zip — MihomoLauncher.exe и Data\
    ///   "mihomo_version": "v1.19.13",  "mihomo_zip": "https://…/mihomo-windows-amd64-v1.19.13.zip",
    ///   "geo_version": "2025-01-07",   "geo_url": "https://…/GeoLite2-City.mmdb"
    /// }
    /// Namespace задан, чтобы сериализатор не читал атрибуты сборки (под Mono они тянут WPF).</summary>
    [DataContract(Namespace = "")]
    public class UpdateManifest
    {
        [DataMember(Name = "app_version")] public string AppVersion { get; set; }
        [DataMember(Name = "app_zip")] public string AppZipUrl { get; set; }
        [DataMember(Name = "mihomo_version")] public string MihomoVersion { get; set; }
        [DataMember(Name = "mihomo_zip")] public string MihomoZipUrl { get; set; }
        [DataMember(Name = "geo_version")] public string GeoVersion { get; set; }
        [DataMember(Name = "geo_url")] public string GeoUrl { get; set; }
    }
}
