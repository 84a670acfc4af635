/*
 * Checks a user-typed console address, accepting only plain HTTP to a loopback host with an
 * optional port and slash, and builds task links as URL fragments on that root.
 */
using System.Text.RegularExpressions;

namespace NorviRix;

/// Console address is deliberately loopback-only, path-free and credential-free.
public static class Addresses
{
    public static Uri Console(string raw)
    {
        raw = raw?.Trim() ?? "";
        // The regex allows port 0, so the range check is what rejects it.
        if (!Regex.IsMatch(raw, @"^http://(127\.0\.0\.1|localhost|\[::1\])(:[0-9]+)?/?$",
                RegexOptions.IgnoreCase) || !Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
            uri.Port is < 1 or > 65535)
            throw new FormatException("请输入本机 HTTP 只读地址，例如 http://127.0.0.1:8765；不含路径、凭据或 token。");
        return uri;
    }

    public static string Task(Uri root, string uid) => root.AbsoluteUri + "#task/" + Uri.EscapeDataString(uid);
}
