/*
 * Handles a request to open an external link. It checks in turn that opening works here, that the
 * caller is the app's own page, that the id resolves and that the rate limit allows it, and each
 * refusal gets its own status. The caller passes in the opener and the logger, and OpenWithSystem
 * hands the URL to the macOS open command.
 */
using System;
using System.Diagnostics;
using Microsoft.AspNetCore.Http;

namespace EvdaVo.HydraTION.Dashboard.Services;

public static class ExternalLinksEndpoint
{
    public const string OpenFailed = "Nie udało się otworzyć linku. Skopiuj adres ze strony i wklej go w przeglądarce.";
    public const string MailFailed = "Nie udało się otworzyć programu pocztowego. Szkic i adres są w oknie: zaznacz je, skopiuj i wyślij wiadomość ręcznie.";
    public const string NotDesktop = "Otwieranie linków przez aplikację działa tylko w aplikacji na Macu.";
    public const string TooFast = "Zbyt wiele prób naraz. Spróbuj za chwilę.";

    public static IResult Handle(
        string id,
        string param,
        HttpRequest request,
        bool canOpen,
        OpenRateLimiter limiter,
        System.Func<string, bool> open,
        System.Action<string> log)
    {
        if (!canOpen)
        {
            return Results.NotFound(new { error = NotDesktop });
        }

        if (!ExternalLinks.IsSameOriginLocal(request))
        {
            log("[open-external] odmowa: żądanie spoza okna aplikacji (Host/Origin/Sec-Fetch-Site)");
            return Results.Json(new { error = OpenFailed }, statusCode: StatusCodes.Status403Forbidden);
        }

        var url = ExternalLinks.Resolve(id, param);
        if (url == null)
        {
            log("[open-external] odmowa: identyfikator albo parametr spoza listy");
            return Results.BadRequest(new { error = OpenFailed });
        }

        // The limiter runs only after validation, so rejected requests never use up the slot,
        // while a failed open still does.
        if (!limiter.TryAcquire())
        {
            return Results.Json(new { error = TooFast }, statusCode: StatusCodes.Status429TooManyRequests);
        }

        if (!open(url))
        {
            // Log lines carry only the id and the host, never the parameter or the full URL.
            log($"[open-external] {id} → {ExternalLinks.HostForLog(url)}: system nie otworzył adresu");
            return Results.Json(new { error = OpenFailed }, statusCode: StatusCodes.Status502BadGateway);
        }

        log($"[open-external] {id} → {ExternalLinks.HostForLog(url)}");
        return Results.Ok(new { ok = true });
    }

    public static bool OpenWithSystem(string url)
    {
        // The -- argument ends option parsing, so a URL that starts with a dash is not read as an
        // option to open.
        var start = new ProcessStartInfo("/usr/bin/open")
        {
            UseShellExecute = false,
            ArgumentList = { "--", url }
        };
        using var process = Process.Start(start);
        if (process == null)
        {
            return false;
        }

        // If open has not exited within five seconds the call counts as a success; otherwise only
        // exit code 0 does.
        return !process.WaitForExit(5000) || process.ExitCode == 0;
    }
}
