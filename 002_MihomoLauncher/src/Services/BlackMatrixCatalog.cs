using System;
using System.Collections.Generic;

namespace MihomoLauncher.Services;

public static class BlackMatrixCatalog
{
    public static IEnumerable<BlackMatrixService> All() => throw new NotImplementedException();
}
