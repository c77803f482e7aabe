using System;
using System.Collections.Generic;

namespace MihomoLauncher.Services;

public class StoreApp
{
    public string Name { get; set; } = "";
    public string Aumid { get; set; } = "";
    public string Exe { get; set; } = "";
    public string Family { get; set; } = "";
}

public static class StoreApps
{
    public static List<StoreApp> Query() => throw new NotImplementedException();

    public static string FamilyFromPath(string path) => throw new NotImplementedException();
}
