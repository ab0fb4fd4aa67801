/*
 * Renders the login page for three routes that differ only in the message: none at /login, the
 * route code turned into a sentence at /login/{code}, and a fixed failure text at /invalid-login.
 * Each render lists the providers whose settings are all filled in. It adds an hCaptcha widget
 * when a site id is set, hides registration when registrations are off and includes a fresh
 * antiforgery request token.
 */
using Humanizer;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using PelreZo.Services;
using PelreZo.Services.FileDropServices;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Serves the login page: sign-in, registration, forgot password and the external providers
/// </summary>
public class LoginService : ViewService
{
    private readonly ILogger Logger;

    public LoginService(WebApplication app, ILogger logger)
    {
        Logger = logger;
        app.MapGet("/login", (IAntiforgery antiforgery, HttpContext context) => Login(antiforgery, context, string.Empty));
        // AuthService sends here with a code, such as user-disabled, shown as a message
        app.MapGet("/login/{code}", (IAntiforgery antiforgery, HttpContext context, [FromRoute] string code)
            => Login(antiforgery, context, code.Humanize(LetterCasing.Sentence)));
        // AuthService.Callback sends a failed provider sign-in here
        app.MapGet("/invalid-login", (IAntiforgery antiforgery, HttpContext context) => Login(antiforgery, context, "Sign-in failed."));
    }

    private async Task<IResult> Login(IAntiforgery antiforgery, HttpContext context, string message)
    {
        var settings = ServiceLoader.Load<FileDropSettingsService>().Get();
        // a provider is offered when FileDropWebService registers its handler: all its settings set
        static bool Configured(params string[] values) => values.All(x => string.IsNullOrWhiteSpace(x) == false);
        // Each entry pairs the value posted by the provider's button with the label shown on it.
        // The custom provider is labelled with its configured name, which is HTML-encoded when the
        // button is built.
        var providers = new List<(string Value, string Name)>();
        // Configured is true only when every value given is non-blank. For example, a Google
        // client id saved without its secret offers no Google button.
        if (Configured(settings.GoogleClientId, settings.GoogleClientSecret))
            providers.Add(("google", "Google"));
        if (Configured(settings.MicrosoftClientId, settings.MicrosoftClientSecret))
            providers.Add(("microsoft", "Microsoft"));
        if (Configured(settings.CustomProviderName, settings.CustomProviderAuthority, settings.CustomProviderClientId, settings.CustomProviderClientSecret))
            providers.Add(("custom", settings.CustomProviderName));

        // A blank site id gives an empty string, so the page gets neither the widget nor its
        // script. The site id is HTML-encoded because it is written into an attribute.
        string captcha = string.IsNullOrWhiteSpace(settings.hCaptchaSiteId)
            ? string.Empty
            : $"<div class=\"h-captcha\" data-sitekey=\"{System.Net.WebUtility.HtmlEncode(settings.hCaptchaSiteId)}\"></div>" +
              "<script src=\"https://js.hcaptcha.com/1/api.js\" async defer></script>";

        // Providers and Captcha are markup already encoded piece by piece, while Message is plain
        // text from the route or a fixed string. How each value is inserted is left to the view's
        // braces in Render.
        var content = Render("login", new
        {
            Message = message,
            Css = await GetCss(settings),
            Token = antiforgery.GetAndStoreTokens(context).RequestToken,
            Providers = string.Concat(providers.Select(x =>
                $"<button name=\"provider\" value=\"{x.Value}\">Sign in with {System.Net.WebUtility.HtmlEncode(x.Name)}</button>")),
            RegisterHidden = settings.AllowRegistrations ? string.Empty : "hidden",
            Captcha = captcha
        });
        return Results.Content(content, "text/html");
    }
}
