using System.Threading;
using System.Threading.Tasks;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class SiteCheckerTests
    {
        [Fact]
        public async Task WorksOnlyBelow400()
        {
            using (var server = new TestServer(r => (r.Path == "/blocked" ? 403 : 200, TestServer.Text("x"))))
            {
                Assert.True(await SiteChecker.IsAvailableAsync(server.Url, 5, CancellationToken.None, null));
                Assert.False(await SiteChecker.IsAvailableAsync(server.Url + "blocked", 5, CancellationToken.None, null));
            }
            string closed = "http://127.0.0.1:" + TestServer.FreePort() + "/";
            Assert.False(await SiteChecker.IsAvailableAsync(closed, 5, CancellationToken.None, null));
        }
    }
}
