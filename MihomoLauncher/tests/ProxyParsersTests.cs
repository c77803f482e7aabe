using System.Collections.Generic;
using System.IO;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class ProxyParsersTests
    {
        private static string Yaml(ParsedProxy p)
        {
            Assert.True(p.Ok, p.Error);
            var rules = new List<RuleDef> { new RuleDef("PROCESS-NAME", "app.exe", p.ProxyName) };
            return MihomoConfigBuilder.Build(new AppConfig(), new List<ParsedProxy> { p }, rules).Replace("\r\n", "\n");
        }

        private static void AssertBlock(string yaml, params string[] lines)
        {
            Assert.Contains(string.Join("\n", lines) + "\n", yaml);
        }

        [Fact]
        public void WireGuardConfBecomesProxy()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "[Interface]\nPrivateKey = cHJpdg==\nAddress = 10.8.0.2/32, fd00::2/128\nMTU = 1380\nDNS = 1.1.1.1\n\n" +
                "[Peer]\nPublicKey = cHVi=\nPresharedKey = cHNr\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = [2001:db8::1]:51820\n");
            var p = ProxyParsers.Parse(new VpnSlot { Id = "wg", Kind = VpnSlotKind.WireGuardConf, Value = path }, 1);
            File.Delete(path);

            Assert.Equal("2001:db8::1", p.Server);
            AssertBlock(Yaml(p), "proxies:", "  - name: " + p.ProxyName, "    type: wireguard", "    server: '2001:db8::1'",
                "    port: 51820", "    ip: '10.8.0.2'", "    ipv6: 'fd00::2'", "    private-key: 'cHJpdg=='", "    public-key: 'cHVi='",
                "    pre-shared-key: 'cHNr'", "    allowed-ips: ['0.0.0.0/0', '::/0']", "    mtu: 1380", "    udp: true");
            AssertBlock(Yaml(p), "  - PROCESS-NAME,app.exe," + p.ProxyName);
        }

        [Fact]
        public void VlessRealityLinkBecomesProxy()
        {
            var p = ProxyParsers.Parse(new VpnSlot { Id = "vl", Kind = VpnSlotKind.Vless, Value =
                "vless://id-1@vpn.example.com:443?type=tcp&security=reality&sni=www.microsoft.com&fp=chrome" +
                "&flow=xtls-rprx-vision&pbk=Pk%2Bx%3D&sid=ab12#My%20node" }, 2);

            Assert.Equal("vpn.example.com", p.Server);
            AssertBlock(Yaml(p), "proxies:", "  - name: " + p.ProxyName, "    type: vless", "    server: 'vpn.example.com'",
                "    port: 443", "    uuid: 'id-1'", "    udp: true", "    network: 'tcp'", "    tls: true",
                "    servername: 'www.microsoft.com'", "    client-fingerprint: 'chrome'", "    flow: 'xtls-rprx-vision'",
                "    reality-opts:", "      public-key: 'Pk+x='", "      short-id: 'ab12'", "", "rules:",
                "  - PROCESS-NAME,app.exe," + p.ProxyName);
        }

        [Fact]
        public void SubscriptionBecomesProvider()
        {
            var p = ProxyParsers.Parse(new VpnSlot { Id = "sub", Kind = VpnSlotKind.ClashSub,
                Value = "https://sub.example.com/s?t=1", UpdateIntervalHours = 0 }, 3);

            string yaml = Yaml(p);
            Assert.DoesNotContain("proxies:", yaml);
            AssertBlock(yaml, "  " + p.ProxyName + "_prov:", "    type: http", "    url: \"https://sub.example.com/s?t=1\"",
                "    path: ./providers/" + p.ProxyName + ".yaml", "    interval: 172800");
            AssertBlock(yaml, "  - name: " + p.ProxyName, "    type: url-test");
            AssertBlock(yaml, "  - PROCESS-NAME,app.exe," + p.ProxyName);
        }

        [Fact]
        public void BadSlotsAreRejected()
        {
            string noPub = Path.GetTempFileName();
            File.WriteAllText(noPub, "[Interface]\nPrivateKey = a\nAddress = 10.0.0.2/32\n[Peer]\nEndpoint = 1.2.3.4:51820\n");
            var bad = new[]
            {
                (VpnSlotKind.WireGuardConf, Path.Combine(Path.GetTempPath(), "missing-wg.conf"), "не найден"),
                (VpnSlotKind.WireGuardConf, noPub, "нет PublicKey"),
                (VpnSlotKind.Vless, "vmess://id@host:443", "vless://"),
                (VpnSlotKind.Vless, "vless://id@host?security=tls", "нет порта"),
                (VpnSlotKind.ClashSub, "ftp://sub.example.com/list", "http"),
            };
            foreach (var (kind, value, error) in bad)
            {
                var p = ProxyParsers.Parse(new VpnSlot { Kind = kind, Value = value }, 1);
                Assert.False(p.Ok, value);
                Assert.Contains(error, p.Error);
            }
            File.Delete(noPub);
        }

        [Fact]
        public void SameIndexGivesDifferentNames()
        {
            var a = ProxyParsers.Parse(new VpnSlot { Kind = VpnSlotKind.Vless, Value = "vless://id@h:1" }, 1);
            var b = ProxyParsers.Parse(new VpnSlot { Kind = VpnSlotKind.Vless, Value = "vless://id@h:1" }, 1);

            Assert.NotEqual(a.ProxyName, b.ProxyName);
            Assert.Matches("^[A-Za-z0-9_-]+$", a.ProxyName);
        }
    }
}
