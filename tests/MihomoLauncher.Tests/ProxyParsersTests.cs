/*
 * Exercises ProxyParsers.Parse, which turns a VPN slot into a ParsedProxy. A slot is a pasted link
 * or the path of a WireGuard conf file. The result holds either the indented YAML lines of one
 * engine proxy or, for share links without a kind of their own, a provider file body. The expected
 * lines are compared verbatim, so key order, quoting and indentation are all part of the contract.
 * Failures must come back as Ok false with a reason rather than an exception. A per-instance temp
 * directory holds the conf files and is removed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MihomoLauncher.Models;
using MihomoLauncher.Services;
using Xunit;

namespace MihomoLauncher.Tests
{
    public class ProxyParsersTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ml-pp-" + Guid.NewGuid().ToString("N"));

        public ProxyParsersTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void VlessRealityLinkBecomesAnEngineProxy()
        {
            // The slot name, not the link's #fragment, gives the proxy name: "My Node #1" has its
            // space, space and '#' each turned into '_' and gets the vpn_ prefix, giving
            // vpn_My_Node__1. The surrounding spaces of the value must be trimmed.
            var slot = new VpnSlot { Name = "My Node #1", Kind = VpnSlotKind.Vless,
                Value = " vless://uuid-1@vpn.example.com:443?security=reality&type=grpc&sni=www.cdn.com&fp=chrome&pbk=PK&sid=ab12&flow=xtls-rprx-vision&serviceName=svc#Shown%20name " };

            var p = ProxyParsers.Parse(slot, 1);

            Assert.True(p.Ok, p.Error);
            Assert.Equal(slot.Id, p.SlotId);
            Assert.Equal("vpn_My_Node__1", p.ProxyName);
            Assert.Equal("vpn.example.com", p.Server);
            // security=reality yields tls: true plus reality-opts from pbk and sid, and type=grpc
            // yields network and grpc-opts from serviceName; udp: true is emitted although the
            // link does not ask for it.
            Assert.Equal(new List<string>
            {
                "  - name: \"vpn_My_Node__1\"", "    type: vless", "    server: \"vpn.example.com\"", "    port: 443",
                "    uuid: \"uuid-1\"", "    network: \"grpc\"", "    udp: true", "    flow: \"xtls-rprx-vision\"",
                "    tls: true", "    servername: \"www.cdn.com\"", "    client-fingerprint: \"chrome\"",
                "    reality-opts:", "      public-key: \"PK\"", "      short-id: \"ab12\"",
                "    grpc-opts:", "      grpc-service-name: \"svc\"",
            }, p.ProxyYamlLines);
        }

        [Fact]
        public void Hysteria2LinkWithPortHoppingBecomesAnEngineProxy()
        {
            // Builds 64 'A' characters separated by colons; the expected fingerprint is the same
            // 64 letters lower-cased with the colons removed.
            string pin = string.Join(":", new string('A', 64).ToCharArray());
            // An empty name falls back to the slot index, so index 2 gives vpn_slot2.
            var slot = new VpnSlot { Name = "", Kind = VpnSlotKind.Hysteria2,
                Value = "hy2://p%40ss@hy.example.net:20000-30000,443/?obfs=salamander&obfs-password=op&sni=s.example&insecure=TRUE"
                      + "&pinSHA256=" + pin + "&alpn=h3,,h2&up=100&down=1%20Gbps#x" };

            var p = ProxyParsers.Parse(slot, 2);

            Assert.True(p.Ok, p.Error);
            Assert.Equal("vpn_slot2", p.ProxyName);
            // Traced from the link: p%40ss is URL-decoded to p@ss, and the port list
            // 20000-30000,443 gives port 20000 while being kept whole in ports. insecure=TRUE is
            // read case-insensitively, and the empty item in alpn h3,,h2 is dropped. A bare up=100
            // gets " Mbps" appended, while the decoded "1 Gbps" keeps its own unit.
            Assert.Equal(new List<string>
            {
                "  - name: \"vpn_slot2\"", "    type: hysteria2", "    server: \"hy.example.net\"", "    port: 20000",
                "    ports: \"20000-30000,443\"", "    password: \"p@ss\"", "    obfs: \"salamander\"", "    obfs-password: \"op\"",
                "    sni: \"s.example\"", "    skip-cert-verify: true", "    fingerprint: \"" + new string('a', 64) + "\"",
                "    alpn: [ \"h3\", \"h2\" ]", "    up: \"100 Mbps\"", "    down: \"1 Gbps\"",
            }, p.ProxyYamlLines);
        }

        [Fact]
        public void WireGuardConfFileBecomesAnEngineProxyWithItsDns()
        {
            string conf = Path.Combine(_dir, "home.conf");
            // Section headers match case-insensitively ([INTERFACE]), and comment and blank lines
            // are skipped.
            File.WriteAllLines(conf, new[]
            {
                "# home", "[INTERFACE]", "PrivateKey = cHJpdmF0ZQ==", "Address = 10.8.0.2/32, fd00::2/128",
                "DNS = 1.1.1.1, corp.lan, 2606:4700::1111", "", "[Peer]", "PublicKey = cHVibGlj=",
                "PresharedKey = cHNr", "AllowedIPs = 0.0.0.0/0", "Endpoint = [2001:db8::1]:51820",
            });

            var p = ProxyParsers.Parse(new VpnSlot { Name = "WG", Kind = VpnSlotKind.WireGuardConf, Value = conf }, 1);

            Assert.True(p.Ok, p.Error);
            // The bracketed IPv6 endpoint loses its brackets; the port is the part after them.
            Assert.Equal("2001:db8::1", p.Server);
            // corp.lan is not an address, so it is dropped from the DNS list; IPv4 and IPv6
            // servers are both kept.
            Assert.Equal(new List<string> { "1.1.1.1", "2606:4700::1111" }, p.ServerDns);
            // Address is split into ip and ipv6 with the prefix lengths cut off, the DNS servers
            // come back as a flow list, and AllowedIPs produces no line.
            Assert.Equal(new List<string>
            {
                "  - name: \"vpn_WG\"", "    type: wireguard", "    server: \"2001:db8::1\"", "    port: 51820",
                "    private-key: \"cHJpdmF0ZQ==\"", "    public-key: \"cHVibGlj=\"", "    udp: true",
                "    ip: \"10.8.0.2\"", "    ipv6: \"fd00::2\"", "    pre-shared-key: \"cHNr\"",
                "    remote-dns-resolve: true", "    dns: [ \"1.1.1.1\", \"2606:4700::1111\" ]",
            }, p.ProxyYamlLines);
        }

        [Fact]
        public void OtherShareLinkBecomesAFileProviderNamingItsServer()
        {
            // trojan has no slot kind of its own, so the link goes to the engine as a one-line
            // provider file.
            const string link = "trojan://secret@tr.example.org:8443?sni=tr.example.org#Trojan%20node";
            var slot = new VpnSlot { Name = "T", Kind = VpnSlotKind.ShareLink, Value = "  " + link };

            var p = ProxyParsers.Parse(slot, 3);

            Assert.True(p.Ok, p.Error);
            Assert.True(p.IsProvider);
            // The file holds the trimmed link, Server still comes from the link's host, and no
            // inline proxy lines are made.
            Assert.Equal(link, p.ProviderFileContent);
            Assert.Equal("tr.example.org", p.Server);
            Assert.Empty(p.ProxyYamlLines);
        }

        [Fact]
        public void BadOrEmptySlotValuesFailWithAReason()
        {
            string noKeys = Path.Combine(_dir, "half.conf");
            // This file has no PublicKey in [Peer].
            File.WriteAllText(noKeys, "[Interface]\nPrivateKey = k\n[Peer]\nEndpoint = h:1\n");
            string badPort = Path.Combine(_dir, "port.conf");
            // Port 70000 is above the 65535 limit of a TCP/UDP port.
            File.WriteAllText(badPort, "[Interface]\nPrivateKey = k\n[Peer]\nPublicKey = p\nEndpoint = h:70000\n");
            // Every slot here must fail; the trailing comments give the reason for each. The
            // ClashSub slot uses an ftp URL, and the last slot casts 99, which is not a named
            // VpnSlotKind.
            var bad = new[]
            {
                new VpnSlot { Kind = VpnSlotKind.Vless, Value = "" },
                new VpnSlot { Kind = VpnSlotKind.Vless, Value = "vless://vpn.example.com:443" },           // no uuid
                new VpnSlot { Kind = VpnSlotKind.Vless, Value = "hy2://p@h:443" },                         // other scheme
                new VpnSlot { Kind = VpnSlotKind.Vless, Value = "vless://u@h:0" },                         // port out of range
                new VpnSlot { Kind = VpnSlotKind.Hysteria2, Value = "   " },
                new VpnSlot { Kind = VpnSlotKind.Hysteria2, Value = "hy2://p@:443" },                      // no host
                new VpnSlot { Kind = VpnSlotKind.WireGuardConf, Value = "" },
                new VpnSlot { Kind = VpnSlotKind.WireGuardConf, Value = Path.Combine(_dir, "missing.conf") },
                new VpnSlot { Kind = VpnSlotKind.WireGuardConf, Value = noKeys },
                new VpnSlot { Kind = VpnSlotKind.WireGuardConf, Value = badPort },
                new VpnSlot { Kind = VpnSlotKind.ShareLink, Value = "" },
                new VpnSlot { Kind = VpnSlotKind.ShareLink, Value = "foo://x@h:1" },                       // unknown scheme
                new VpnSlot { Kind = VpnSlotKind.ShareLink, Value = "vless://u@h:443" },                   // a kind of its own
                new VpnSlot { Kind = VpnSlotKind.ClashSub, Value = "ftp://sub.example/x" },
                new VpnSlot { Kind = (VpnSlotKind)99, Value = "vless://u@h:443" },
            };

            foreach (var slot in bad)
            {
                var p = ProxyParsers.Parse(slot, 1);
                Assert.False(p.Ok, slot.Kind + " " + slot.Value);
                Assert.False(string.IsNullOrWhiteSpace(p.Error), slot.Kind + " " + slot.Value);
            }
            // A null slot must yield a failed result, not throw.
            Assert.False(ProxyParsers.Parse(null, 1).Ok);
            // bad[7] is the missing.conf slot: the error has to name the file that could not be
            // read.
            Assert.Contains("missing.conf", ProxyParsers.Parse(bad[7], 1).Error);
        }

        [Fact]
        public void DetectPicksTheSlotKindOfAPastedLine()
        {
            // The other kinds are reached through ProxyParsers.Parse above; a subscription only here.
            var sub = ShareLinks.Detect(" https://sub.example.com/clash?token=1 ");
            // Detect trims the pasted line and treats an https URL as a Clash subscription.
            Assert.Equal((true, VpnSlotKind.ClashSub, "https://sub.example.com/clash?token=1"), (sub.Ok, sub.Kind, sub.Value));
            // Blank, null, plain text, an unknown scheme and a scheme that merely starts with
            // "https" are all refused.
            foreach (var junk in new[] { "", null, "hello", "foo://x", "https.conf://x" })
                Assert.False(ShareLinks.Detect(junk).Ok, junk);
        }
    }
}
