/*
 * Holds three settable strings, Name, ClashUrl and CheckUrl, with no logic.
 */
namespace MihomoLauncher.Services;

public class BlackMatrixService
{
    public string Name { get; set; }
    public string ClashUrl { get; set; }
    public string CheckUrl { get; set; }
}
