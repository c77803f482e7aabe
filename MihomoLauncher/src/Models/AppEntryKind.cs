namespace MihomoLauncher.Models
{
    public enum AppEntryKind
    {
        Program,
        Link,
    }
}
