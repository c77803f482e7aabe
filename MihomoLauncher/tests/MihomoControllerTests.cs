using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class MihomoControllerTests
    {
        private static MihomoController For(TestServer server) => new MihomoController(new AppConfig
        {
            MihomoApiAddr = server.Url.Substring("http://".Length).TrimEnd('/'),
            MihomoSecret = "s3cret",
            MihomoWorkDir = Path.Combine(Path.GetTempPath(), "mihomo-test"),
        });

        [Fact]
        public async Task ReloadPutsConfigPathWithSecret()
        {
            using (var server = new TestServer(r => (204, null)))
            {
                var mihomo = For(server);

                Assert.True(await mihomo.ReloadAsync());

                var req = Assert.Single(server.Requests);
                Assert.Equal("PUT", req.Method);
                Assert.Equal("/configs?force=true", req.Path);
                Assert.Equal("{\"path\":\"" + mihomo.ConfigPath + "\"}", req.Body);
                Assert.Equal("Bearer s3cret", req.Authorization);
            }
        }

        [Fact]
        public async Task NodeIsUpWhenAnyProbePasses()
        {
            using (var server = new TestServer(r => (r.Path.Contains("gstatic") ? 200 : 504, TestServer.Text("{}"))))
                Assert.True(await For(server).IsNodeUpAsync("slot 1"));

            using (var server = new TestServer(r => (504, TestServer.Text("{}"))))
            {
                Assert.False(await For(server).IsNodeUpAsync("slot 1"));
                Assert.True(server.Requests.All(r => r.Path.StartsWith("/proxies/slot%201/delay?")));
            }
        }
    }
}
