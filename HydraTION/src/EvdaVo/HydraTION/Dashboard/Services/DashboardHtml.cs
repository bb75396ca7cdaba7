/*
 * Renders the dashboard page served at "/": a plain HTML document with the app version, the
 * translation pack placeholder that I18nInjection fills on every request, and one script carrying
 * the page nonce. The script reads /api/status and /api/license/status, sending the dashboard token
 * when one is set, and shows both answers on the page. NewNonce makes a random nonce for the
 * page's Content-Security-Policy.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using EvdaVo.HydraTION.I18n;

namespace EvdaVo.HydraTION.Dashboard.Services;

public static class DashboardHtml
{
    public sealed class Config
    {
        public string Version { get; init; } = "";
        public string Nonce { get; init; } = "";
        public string? DashboardToken { get; init; }
    }

    /// <summary>16 random bytes as base64.</summary>
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>
    /// The version goes in HTML-encoded; the token goes into the script as a JSON string, whose
    /// default encoder escapes &lt;, &gt; and &amp;, so it cannot close the script block.
    /// </summary>
    public static string Render(Config config)
    {
        var nonce = WebUtility.HtmlEncode(config.Nonce);
        var version = WebUtility.HtmlEncode(config.Version);
        var token = JsonSerializer.Serialize(config.DashboardToken);
        return $$"""
            <!DOCTYPE html>
            <html>
            <head>
            <meta charset="utf-8">
            <meta http-equiv="Content-Security-Policy" content="default-src 'self'; script-src 'nonce-{{nonce}}'">
            <title>HydraTION</title>
            </head>
            <body>
            <h1>HydraTION</h1>
            <p id="version">{{version}}</p>
            <h2>/api/status</h2>
            <pre id="status"></pre>
            <h2>/api/license/status</h2>
            <pre id="license"></pre>
            <script type="application/json" id="i18n">{{I18nInjection.Placeholder}}</script>
            <script nonce="{{nonce}}">
            const pack = JSON.parse(document.getElementById("i18n").textContent);
            document.documentElement.lang = pack.lang;
            const token = {{token}};
            const headers = token === null ? {} : { "X-Dashboard-Token": token };
            async function show(url, id) {
              const el = document.getElementById(id);
              try {
                const res = await fetch(url, { headers });
                const text = await res.text();
                el.textContent = res.status + "\n" + text;
              } catch (e) {
                el.textContent = String(e);
              }
            }
            show("/api/status", "status");
            show("/api/license/status", "license");
            </script>
            </body>
            </html>
            """;
    }
}
