/*
 * Runs a separate web host that serves only a translated refusal page, answers every other path
 * with 503, and stops when the page posts to /quit. Run creates one random token, embeds it in the
 * page and requires it in a header on /quit. When the host starts, it writes the unknown
 * migrations to stderr and, on macOS, opens the page in a browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using EvdaVo.HydraTION.I18n;

namespace EvdaVo.HydraTION.Dashboard.Services;

/// <summary>
/// Refuses to serve a database that holds migrations unknown to this
/// build. The host serves a refusal page instead, and stops once the
/// user asks it to quit.
/// </summary>
public static class NewerDatabaseRefusal
{
    /// <summary>
    /// Page interpolates this constant into the script, so the client header and the server check
    /// always use the same name.
    /// </summary>
    public const string TokenHeader = "X-HydraTION-Token";

    public static void Run(
        string[] args, string repoRoot, IReadOnlyList<string> unknownMigrations)
    {
        // One pack serves both the console message and the page.
        var pack = StoredLanguage.PackForExistingInstall(
            repoRoot, Console.Error.WriteLine);
        // 24 random bytes become a 48-character uppercase hex token, new on every run.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();

        app.MapGet("/", () =>
            Results.Content(Page(pack, token), "text/html; charset=utf-8"));
        app.MapPost("/quit", (HttpRequest request, IHostApplicationLifetime lifetime) =>
        {
            // This is an exact ordinal match, and a request without the header cannot equal the
            // token, so it gets 403.
            if (!string.Equals(request.Headers[TokenHeader], token, StringComparison.Ordinal))
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            // StopApplication only signals shutdown, so this request still returns Ok before
            // app.Run returns.
            lifetime.StopApplication();
            return Results.Ok();
        });
        app.MapFallback(() => Results.StatusCode(StatusCodes.Status503ServiceUnavailable));

        // This registration runs once the server has started, so app.Urls reflects the bound
        // addresses.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            Console.Error.WriteLine(
                Translator.Render(pack, "startup.db_newer.title") + ". Migrations unknown to this version: " +
                string.Join(", ", unknownMigrations));
            if (OperatingSystem.IsMacOS() && !args.Contains("--no-browser"))
            {
                try
                {
                    // When no URL is known, the default localhost port is used, and a failed
                    // browser launch is ignored so the page is still served.
                    Process.Start("open", [app.Urls.FirstOrDefault() ?? "http://localhost:5151"]);
                }
                catch
                {
                }
            }
        });
        app.Run();
    }

    /// <summary>
    /// Translated strings are HTML-encoded before insertion, while the token and header name go in
    /// as they are. The page script disables the button while posting, shows the closing text on
    /// success, and shows the failure text and re-enables the button otherwise.
    /// </summary>
    internal static string Page(I18nPack pack, string token)
    {
        string Text(string key) => System.Net.WebUtility.HtmlEncode(
            Translator.Render(pack, key));
        // The $$ raw string makes {{ }} the interpolation holes, so single braces in the CSS and
        // script stay literal.
        return $$"""
<!doctype html>
<html lang="{{pack.Language}}">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>{{Text("startup.db_newer.title")}}</title>
<style>
  :root { color-scheme: light dark; --bg: #f8fafc; --card: #fff; --text: #0f172a; --border: #cbd5e1; }
  @media (prefers-color-scheme: dark) { :root { --bg: #0b1120; --card: #111827; --text: #e5e7eb; --border: #374151; } }
  body { margin: 0; min-height: 100vh; display: grid; place-items: center; background: var(--bg); color: var(--text); font: 15px/1.5 system-ui, sans-serif; }
  main { max-width: 34rem; margin: 16px; padding: 24px; background: var(--card); border: 1px solid var(--border); border-radius: 12px; }
  h1 { font-size: 18px; margin: 0 0 12px; }
  button { font: inherit; padding: 6px 18px; border-radius: 8px; border: 1px solid var(--border); background: transparent; color: inherit; cursor: pointer; }
</style>
</head>
<body>
<main role="alertdialog" aria-labelledby="title" aria-describedby="body">
  <h1 id="title">{{Text("startup.db_newer.title")}}</h1>
  <p id="body">{{Text("startup.db_newer.body")}}</p>
  <button type="button" id="quit">{{Text("startup.db_newer.quit")}}</button>
  <p id="status" role="status" hidden data-sent="{{Text("ui.err.closing_manual")}}" data-failed="{{Text("ui.err.close_failed")}}"></p>
</main>
<script>
document.getElementById('quit').addEventListener('click', async (e) => {
  const status = document.getElementById('status');
  e.target.disabled = true;
  let sent = false;
  try { sent = (await fetch('/quit', { method: 'POST', headers: { '{{TokenHeader}}': '{{token}}' } })).ok; } catch { }
  status.textContent = sent ? status.dataset.sent : status.dataset.failed;
  status.hidden = false;
  e.target.disabled = sent;
});
</script>
</body>
</html>
""";
    }
}
