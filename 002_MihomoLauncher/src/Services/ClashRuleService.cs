using System;
using System.Threading.Tasks;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services;

public static class ClashRuleService
{
    public static bool ShouldRefresh(RuleSite site) => throw new NotImplementedException();

    public static Task RefreshAsync(RuleSite site, int timeoutSeconds) => throw new NotImplementedException();
}
