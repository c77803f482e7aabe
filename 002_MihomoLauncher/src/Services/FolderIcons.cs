using System;

namespace MihomoLauncher.Services;

public static class FolderIcons
{
    public static void Apply(string root) => throw new NotImplementedException();
}
