using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MihomoLauncher.Models;

namespace MihomoLauncher.Services
{
    /// <summary>What a pasted line is: its slot kind and a label to show.</summary>
    public class ShareLinkInfo
    {
        public bool Ok { get; set; }
        public VpnSlotKind Kind { get; set; }
        public string Label { get; set; } = "";
        /// <summary>The trimmed line, kept even when it is not recognised.</summary>
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// Распознаёт строку VPN-слота: путь к WireGuard .conf, ссылки vless:// и hysteria2://,
    /// прочие ссылки, которые движок читает из файла провайдера, и http(s)-подписку.
    /// </summary>
    public static class ShareLinks
    {
        // Other link schemes the engine reads from a provider file, with their labels.
        private static readonly Dictionary<string, string> Schemes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "vmess", "VMess" }, { "ss", "Shadowsocks" }, { "ssr", "ShadowsocksR" }, { "trojan", "Trojan" },
            { "tuic", "TUIC" }, { "hysteria", "Hysteria" }, { "anytls", "AnyTLS" }, { "socks", "SOCKS5" }, { "socks5", "SOCKS5" },
        };

        public static ShareLinkInfo Detect(string text)
        {
            string v = (text ?? "").Trim();
            var info = new ShareLinkInfo { Value = v };
            string scheme = SchemeOf(v);
            if (scheme == "vless") { info.Kind = VpnSlotKind.Vless; info.Label = "VLESS"; }
            else if (scheme == "hysteria2" || scheme == "hy2") { info.Kind = VpnSlotKind.Hysteria2; info.Label = "Hysteria2"; }
            else if (Schemes.ContainsKey(scheme)) { info.Kind = VpnSlotKind.ShareLink; info.Label = LabelOf(v); }
            else if (scheme == "http" || scheme == "https") { info.Kind = VpnSlotKind.ClashSub; info.Label = Loc.T("Set_KindClashSub"); }
            else if (scheme.Length == 0 && v.EndsWith(".conf", StringComparison.OrdinalIgnoreCase)) { info.Kind = VpnSlotKind.WireGuardConf; info.Label = "WireGuard .conf"; }
            else return info;
            info.Ok = true;
            return info;
        }

        /// <summary>"Trojan", "VMess"… for a share link; the scheme itself when it is not one we know.</summary>
        public static string LabelOf(string link)
        {
            string scheme = SchemeOf((link ?? "").Trim());
            return Schemes.TryGetValue(scheme, out var label) ? label : scheme.ToUpperInvariant();
        }

        /// <summary>The server of a link; vmess:// and whole-base64 ss:// links are decoded first.</summary>
        public static string HostOf(string link)
        {
            string v = (link ?? "").Trim();
            string scheme = SchemeOf(v);
            if (scheme == "vmess") return TorvelioApi.Str(VmessJson(v), "add");
            if (scheme == "ss" && v.IndexOf('@') < 0)
            {
                string body = v.Substring(5).Split('#')[0];
                v = "ss://" + FromBase64(body);
            }
            return Uri.TryCreate(v, UriKind.Absolute, out var uri) ? uri.Host.Trim('[', ']') : "";
        }

        /// <summary>
        /// A name for a new slot: the link's own name (#fragment, vmess "ps"), the subscription's
        /// host or the .conf file name, else the label; " 2", " 3"… while it is taken.
        /// </summary>
        public static string AutoName(ShareLinkInfo info, IEnumerable<string> taken)
        {
            string v = info?.Value ?? "";
            string name = "";
            try
            {
                if (info?.Kind == VpnSlotKind.WireGuardConf) name = Path.GetFileNameWithoutExtension(v);
                else if (info?.Kind == VpnSlotKind.ClashSub) name = Uri.TryCreate(v, UriKind.Absolute, out var u) ? u.Host : "";
                else if (SchemeOf(v) == "vmess") name = TorvelioApi.Str(VmessJson(v), "ps");
                else if (v.IndexOf('#') >= 0) name = Uri.UnescapeDataString(v.Substring(v.IndexOf('#') + 1));
            }
            catch { }
            name = (name ?? "").Trim();
            if (name.Length == 0) name = string.IsNullOrEmpty(info?.Label) ? "VPN" : info.Label;
            var used = new HashSet<string>(taken ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            string result = name;
            for (int i = 2; used.Contains(result); i++) result = name + " " + i;
            return result;
        }

        private static string SchemeOf(string v)
        {
            int i = v.IndexOf("://", StringComparison.Ordinal);
            return i > 0 ? v.Substring(0, i).ToLowerInvariant() : "";
        }

        private static object VmessJson(string link)
        {
            try { return TorvelioApi.ParseJson(FromBase64(link.Substring("vmess://".Length))); }
            catch { return null; }
        }

        // Links use both base64 alphabets, often without padding.
        private static string FromBase64(string s)
        {
            s = s.Trim().Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }
    }
}
