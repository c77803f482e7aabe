using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services;

public static class IconFetcher
{
    public static Task<bool> EnsureAsync(List<AppEntry> apps, CancellationToken ct) => throw new NotImplementedException();
}
