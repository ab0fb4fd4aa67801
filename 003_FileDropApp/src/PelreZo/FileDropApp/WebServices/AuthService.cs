/*
 * Handles sign-in, sign-out, self-registration and password reset for the web app, both for
 * email-and-password form users and for external login providers. The constructor maps every
 * route, so creating an instance is what wires the endpoints, and each handler loads the user,
 * settings and email services through ServiceLoader per request. Verified registration and
 * password reset each store a record in an in-memory dictionary under a fresh Guid, email that
 * Guid as a link, and consume it once when the link is opened within two hours. External logins
 * start with a challenge on /auth/external and return to a per-provider callback that reads the
 * claims and finds or creates the local user. Both forms and external logins end in SignInUser.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Google;
using System.Security.Claims;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using PelreZo.Common;
using PelreZo.Services.FileDropServices;
using PelreZo.Shared.Models;
using PelreZo.Helpers;
using System.Threading.Tasks;
using PelreZo.Plugin;
using Humanizer;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using PelreZo.Services;
using PelreZo.FileDropApp.Helpers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using PelreZo.ServerShared.Models;
using ILogger = PelreZo.Common.ILogger;

namespace PelreZo.FileDropApp.WebServices;

/// <summary>
/// Web services to manage authentication
/// </summary>
public class AuthService:ViewService
{
    /// <summary>
    /// Used for informational logging in Register and Callback.
    /// </summary>
    private readonly ILogger Logger;

    /// <summary>
    /// Holds the trimmed email and password until the confirmation link is opened; expiration is in
    /// UTC, two hours after the request.
    /// </summary>
    private record PendingUser(string email, string password, DateTime expiration);
    /// <summary>
    /// Keyed by the Guid embedded in the confirmation link. Entries live only in process memory, so
    /// a restart drops every pending registration. Expired entries are pruned whenever a new
    /// verified registration is added, and an entry is removed when its code is used.
    /// </summary>
    private ConcurrentDictionary<Guid, PendingUser> _pendingUsers = new();

    /// <summary>
    /// Ties a reset code to the user's Uid and to the address the new password will be mailed to;
    /// expiration is in UTC.
    /// </summary>
    private record PendingPasswordReset(Guid userUid, string email, DateTime expiration);
    /// <summary>
    /// Keyed by the Guid in the reset link. It is pruned of expired entries on each new reset
    /// request, and an entry is removed on first use whether or not it is still valid.
    /// </summary>
    private ConcurrentDictionary<Guid, PendingPasswordReset> _pendingPasswordResets = new();

    /// <summary>
    /// Constructs a new instance of the auth service
    /// </summary>
    /// <param name="app">the web application instance</param>
    /// <param name="logger">the logger</param>
    public AuthService(WebApplication app, ILogger logger)
    {
        Logger = logger;

        this.RegisterFormEndpoints(app);

        app.MapPost("/auth/external", External);

        // Each callback route passes a fixed provider key. Callback later swaps "custom" for the
        // configured custom provider name.
        app.MapGet("/auth/callback/google", async context => await Callback(context, "google"));
        app.MapGet("/auth/callback/microsoft", async context => await Callback(context, "microsoft"));
        app.MapGet("/auth/callback/facebook", async context => await Callback(context, "facebook"));
        app.MapGet("/auth/callback/custom", async context => await Callback(context, "custom"));

        // POST signs out and sends the browser to the GET route, which signs out again and lands
        // on /login.
        app.MapPost("/auth/logout", Logout);
        app.MapGet("/auth/logout", LogoutRedirect);
    }

    /// <summary>
    /// Response.Redirect and the returned redirect result name the same path, so the browser
    /// reaches /auth/logout either way. Any exception from sign-out becomes a problem response
    /// instead of a redirect.
    /// </summary>
    private async Task<IResult> Logout(HttpContext context)
    {
        try
        {
            await context.SignOutAsync();
            context.Response.Redirect("/auth/logout");
            return Results.Redirect("/auth/logout", false, false);
        }
        catch (Exception)
        {
            return Results.Problem("An error occurred while logging out.");
        }
    }

    private async Task<IResult> LogoutRedirect(HttpContext context)
    {
        await context.SignOutAsync();
        context.Response.Redirect("/login");
        return Results.Redirect("/login", false, false);
    }


    /// <summary>
    /// The email claim takes user.Name, because user names hold the email address (Callback
    /// compares user.Name with the email). The Name claim takes DisplayName. The identity's
    /// authentication type is the provider string, so the principal counts as authenticated.
    /// SignInAsync is called without a scheme, so the default sign-in scheme issues the session.
    /// </summary>
    private async Task SignInUser(HttpContext context, FileDropUser user, string provider)
    {
        var claims = new List<Claim>
        {
            new Claim(ClaimTypes.NameIdentifier, user.Uid.ToString()),
            new Claim(ClaimTypes.Email, user.Name),
            new Claim(ClaimTypes.Name, user.DisplayName),
            new Claim(ClaimTypes.AuthenticationMethod, provider),
            new Claim("PelreZoFileDrop", user.Uid.ToString()),
        };

        var claimsIdentity = new ClaimsIdentity(claims, provider);
        var claimsPrincipal = new ClaimsPrincipal(claimsIdentity);
        await context.SignInAsync(claimsPrincipal);
    }

    /// <summary>
    /// Tries the requested types in the order given, each one against every claim. A claim matches
    /// when its whole type, or the last '/'-separated segment of a URI-style type, equals the
    /// requested type, ignoring case and underscores. For example, "given_name" and a URI type
    /// ending in "/givenname" both match "givenname". An earlier requested type wins even if a
    /// later one appears first among the claims. Returns null when nothing matches.
    /// </summary>
    private string? GetClaimValue(Claim[] claims, params string[] claimTypes)
    {
        foreach (var claimType in claimTypes)
        {
            var noLine = claimType.Replace("_", "");
            foreach (var claim in claims)
            {
                if (string.Equals(claim.Type.Replace("_", ""), noLine, StringComparison.InvariantCultureIgnoreCase))
                    return claim.Value; // direct match

                if (string.Equals(claim.Type.Split('/', StringSplitOptions.None).Last().Replace("_", ""), noLine,
                        StringComparison.InvariantCultureIgnoreCase))
                    return claim.Value;
            }
        }

        return null;
    }

    private void RegisterFormEndpoints(WebApplication app)
    {
        // All form posts below validate the antiforgery token first. The two GET routes are the
        // links sent by email and carry the Guid code.
        app.MapPost("/auth/forms", FormsLogin);
        app.MapPost("/auth/forgot-password", ForgotPassword);
        app.MapPost("/auth/register", Register);
        app.MapGet("/auth/register/{code}", CompleteRegistration);
        app.MapGet("/auth/password-reset/{code}", ResetPassword);
    }

    private async Task<IResult> FormsLogin(IAntiforgery antiforgery, HttpContext context,
        IAuthenticationService authenticationService)
    {
        // ValidateRequestAsync throws when the token is missing or invalid, so the handler stops
        // before reading credentials.
        await antiforgery.ValidateRequestAsync(context);
        var email = context.Request.Form["email"].FirstOrDefault()?.Trim();
        // The password is trimmed here and in Register, so leading or trailing spaces are dropped
        // consistently at both registration and login.
        var password = context.Request.Form["password"].FirstOrDefault()?.Trim();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            return Results.Content("Email or password is empty.", statusCode: 400);
        }

        var svc = ServiceLoader.Load<FileDropUserService>();
        // The client IP is passed along with the credentials to the user service's login check.
        var result = await svc.ValidateLogin(email, password, context.Request.GetActualIP());

        if (result.Failed(out var failedMessage))
        {
            // Failed logins wait a random 1500–3999 ms (the upper bound of Next is exclusive)
            // before the error is returned, which slows repeated attempts and varies the response
            // time.
            var random = new Random(DateTime.Now.Millisecond);
            await Task.Delay(random.Next(1500, 4000));
            return Results.Content(failedMessage, statusCode: 400);
        }

        // "Forms" is the same provider string that ForgotPassword requires on a user before it
        // issues a reset link.
        await SignInUser(context, result.Value, "Forms");
        return Results.Ok();
    }

    private string GenerateUrl(HttpContext context, string suffix)
    {
        if (suffix == "login")
            return $"{context.Request.Scheme}://{context.Request.Host}/{suffix}";

        return $"{context.Request.Scheme}://{context.Request.Host}/auth/{suffix}";
    }

    private async Task<IResult> ForgotPassword(IAntiforgery antiforgery, HttpContext context,
        IAuthenticationService authenticationService)
    {
        await antiforgery.ValidateRequestAsync(context);

        // The 1000–2999 ms delay runs before any check, so every outcome, including an empty
        // email, takes a similar time.
        var random = new Random(DateTime.Now.Millisecond);
        await Task.Delay(random.Next(1000, 3000));
        
        var email = context.Request.Form["email"].FirstOrDefault()?.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            return Results.Ok();
        }

        var svcU = ServiceLoader.Load<FileDropUserService>();
        var user = await svcU.GetByEmail(email);
        // A missing user gives a null Provider, which is not "Forms", so the short-circuit also
        // keeps user.Enabled from being read on null. Unknown, external and disabled accounts all
        // get the same 200 as a real request.
        if (user?.Provider != "Forms" || user.Enabled == false)
        {
            return Results.Ok();
        }

        var code = Guid.NewGuid();
        // Enumerating a ConcurrentDictionary while removing from it is allowed. The pair overload
        // of TryRemove deletes an entry only if its value still equals the expired record.
        foreach (var expired in _pendingPasswordResets.Where(x => x.Value.expiration < DateTime.UtcNow))
            _pendingPasswordResets.TryRemove(expired);
        _pendingPasswordResets.TryAdd(code,
            new PendingPasswordReset(user.Uid, email, DateTime.UtcNow.AddHours(2)));
        // The link targets the ResetPassword route, valid for the two hours set just above.
        var url = GenerateUrl(context, $"password-reset/{code}");

        // Send an email
        var productName = "FileDrop";

        var emailService = ServiceLoader.Load<IEmailService>();
        // The result of Send is not checked, so the caller receives 200 even if delivery fails.
        await emailService.Send([email], productName + " Password Reset",
            $"<p>Hi,</p>\n\n<p>We received a request to reset your password for your {productName} account. To proceed, please click the link below:</p>\n\n<p><a href=\"{url}\">Reset Password</a></p>\n\n<p>If you did not request a password reset, please ignore this message.</p>\n\n<p>Best regards,<br>{productName} Team</p>\n",
            isHtml: true);

        return Results.Ok();
    }

    private async Task<IResult> Register(IAntiforgery antiforgery, HttpContext context,
        IAuthenticationService authenticationService)
    {
        await antiforgery.ValidateRequestAsync(context);

        // Checks run in this order: empty fields, password rules, email format, whether
        // registration is open, then hCaptcha, and only then the lookup for an existing account.
        var email = context.Request.Form["email"].FirstOrDefault()?.Trim();
        var password = context.Request.Form["password"].FirstOrDefault()?.Trim();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            return Results.Content("Email or password is empty.", statusCode: 400);
        }

        var reqPass = PasswordHelper.MeetsRequirements(password);
        if (reqPass.Failed(out string failMessage))
            return Results.Content(failMessage, statusCode: 400);

        if (await EmailValidator.IsValidEmailAsync(email) == false)
            return Results.Content("Email address is invalid.", statusCode: 400);
            
        var settings = ServiceLoader.Load<FileDropSettingsService>().Get();
        if (settings.AllowRegistrations == false)
            return Results.Content("Registrations are currently closed.\n\nPlease check back later or contact support for more information.", statusCode: 400);
        // The captcha is enforced only when a site id is configured, but the token is verified
        // with the configured secret.
        if (string.IsNullOrWhiteSpace(settings.hCaptchaSiteId) == false)
        {
            // hcaptcha validation
            var hCaptchaValid = await this.VerifyHCaptchaAsync(
                context.Request.Form["h-captcha-response"].FirstOrDefault() ?? string.Empty,
                settings.hCaptchaSecret);
            if (hCaptchaValid == false)
            {
                return Results.Content("hCaptcha is invalid.", statusCode: 400);
            }
        }

        var svc = ServiceLoader.Load<FileDropUserService>();
        var existing = await svc.GetByEmail(email);
        if (existing != null)
        {
            // Return the same 200 response to prevent user enumeration
            // An attacker won't be able to tell if the email exists or not
            // by inspecting the response codes
            return Results.Ok();
        }

        // With verification on, no account is created here. The credentials wait in _pendingUsers
        // until CompleteRegistration consumes the code.
        if (settings.RequireEmailVerification)
        {
            var data = new PendingUser(email, password, DateTime.UtcNow.AddHours(2));
            var code = Guid.NewGuid();
            foreach (var expired in _pendingUsers.Where(x => x.Value.expiration < DateTime.UtcNow))
                _pendingUsers.TryRemove(expired);
            // TryAdd fails only if the new Guid is already a key.
            if (_pendingUsers.TryAdd(code, data) == false)
            {
                return Results.Content("Failed to register user.", statusCode: 400);
            }

            var url = GenerateUrl(context, $"register/{code}");
            Logger.ILog("Register [" + email + "] Link generated");
            
            var productName = "FileDrop";

            var emailService = ServiceLoader.Load<IEmailService>();
            await emailService.Send([email], productName + " Registration",
                $"<p>Hi,</p>\n\n<p>Thank you for registering with {productName}. To complete your registration, please click the link below:</p>\n\n<p><a href=\"{url}\">Complete Registration</a></p>\n\n<p>If you did not sign up for an account with {productName}, please ignore this message.</p>\n\n<p>Best regards,<br>{productName} Team</p>\n",
                isHtml: true);
        }
        else
        {
            // Without verification, the account is created immediately and a success message is
            // returned as plain text.
            var result = await svc.RegisterFormsUser(email, password);
            if (result.Failed(out var failedMessage))
            {
                return Results.Content(failedMessage, statusCode: 400);
            }

            return Results.Text("Registration successful!\n\nYou can now log in using your account credentials.");
        }
        
        // The verification path returns an empty 200, the same response as an already registered
        // email, so the two cannot be told apart.
        return Results.Ok();
    }

    private async Task<IResult> ResetPassword(HttpContext context, [FromRoute] Guid code)
    {
        var msg = "";
        // TryRemove runs before the expiry test, so a code works once at most. An expired code is
        // consumed and rejected.
        if (_pendingPasswordResets.TryRemove(code, out var data) == false ||
            data.expiration < DateTime.UtcNow)
        {
            msg = "This password reset link is invalid or has expired.";
        }
        else
        {
            var svc = ServiceLoader.Load<FileDropUserService>();
            // The user does not choose a new password. A generated one is saved and then emailed
            // in plain form.
            var newPassword = PasswordHelper.GeneratePassword();
            var result = await svc.ResetPassword(data.userUid, newPassword);

            if (result.Failed(out var failedMessage))
            {
                msg = failedMessage;
            }
            else
            {
                
                var url = GenerateUrl(context, $"login");
                
                // Send an email
                var productName = "FileDrop";

                var emailService = ServiceLoader.Load<IEmailService>();
                var emailResult = await emailService.Send([data.email], productName + " New Password",
                    $"<p>Hi,</p>\n\n<p>We received your request to reset your password for your {productName} account. Your new password is:</p>\n\n<p><strong>{newPassword}</strong></p>\n\n<p>Please use this new password to log in to your account at the following link:</p>\n\n<p><a href=\"{url}\">Login to {productName}</a></p>\n\n<p>If you did not request a password reset, please contact our support team immediately to secure your account.</p>\n\n<p>Best regards,<br>{productName} Support Team</p>\n",
                    isHtml: true);
                // The password has already been changed at this point. If the email fails, the
                // page shows the mail error, and the new password is only in that undelivered
                // message.
                msg = emailResult.Failed(out var emailError) ? emailError
                    : "Your password has been successfully reset.\n\nCheck your email for your new password.";
            }
        }
        
        return await LoginMessage(context, msg);
    }

    /// <summary>
    /// Renders the "login-message" template with the message and the settings-derived CSS. The
    /// no-store, no-cache and Expires headers keep browsers and proxies from replaying this
    /// one-time result page.
    /// </summary>
    private async Task<IResult> LoginMessage(HttpContext context, string message)
    {
        var settings = ServiceLoader.Load<FileDropSettingsService>().Get();
        var css = await GetCss(settings);
        var content = Render("login-message", new
        {
            Message = message,
            Css = css,
        });

        context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
        context.Response.Headers["Pragma"] = "no-cache";
        context.Response.Headers["Expires"] = "0";
        return Results.Content(content, "text/html");
    }


    private async Task<IResult> CompleteRegistration(HttpContext context, [FromRoute] Guid code)
    {
        var msg = "";
        
        var settings = ServiceLoader.Load<PelreZo.Services.FileDropServices.FileDropSettingsService>().Get();
        // Registration being closed is checked before the code is consumed, so pending codes stay
        // usable if registration reopens before they expire.
        if (settings.AllowRegistrations == false)
        {
            msg = "Registrations are currently closed.\n\nPlease check back later or contact support for more information.";
            return await LoginMessage(context, msg);
        }
        
        // The code is removed before the expiry test, so a link completes registration at most
        // once.
        if (_pendingUsers.TryRemove(code, out var data) == false ||
            data.expiration < DateTime.UtcNow)
        {
            msg =
                "This confirmation link is invalid or has expired.\n\nIf you have already registered, try logging in.\n\nOtherwise, please request a new confirmation email.";
        }
        else
        {
            var svc = ServiceLoader.Load<FileDropUserService>();
            // Any failure from account creation, such as a rejected email, is shown to the user as
            // the page message.
            var result = await svc.RegisterFormsUser(data.email, data.password);
            if (result.Failed(out var failedMessage))
            {
                msg = failedMessage;
            }
            else
            {
                msg = "Registration successful!\n\nYou can now log in using your account credentials.";
            }
        }

        return await LoginMessage(context, msg);
    }

    /// <summary>
    /// An empty token returns false without any network call. The token and secret are posted
    /// form-encoded to hCaptcha's siteverify endpoint, and the JSON "success" flag decides the
    /// result. A network error, bad JSON or a missing property all produce false.
    /// </summary>
    private async Task<bool> VerifyHCaptchaAsync(string hCaptchaResponse, string secretKey)
    {
        try
        {
            if (string.IsNullOrEmpty(hCaptchaResponse))
                return false;

            var formContent = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("response", hCaptchaResponse),
                new KeyValuePair<string, string>("secret", secretKey)
            });

            var response = await FileDropWebService.HttpClient.PostAsync("https://api.hcaptcha.com/siteverify", formContent);
            var content = await response.Content.ReadAsStringAsync();
        
            using var jsonDoc = JsonDocument.Parse(content);
            return jsonDoc.RootElement.GetProperty("success").GetBoolean();
        }
        catch (Exception)
        {
            return false;
        }
    }
    
    /// <summary>
    /// Maps the lowercase provider key from the form to an authentication scheme name, and sets
    /// RedirectUri to the matching callback route. "custom" is accepted only when a custom provider
    /// name is configured; any other key gets 400.
    /// </summary>
    private async Task<IResult> External(HttpContext context, IAuthenticationService authenticationService)
    {
        var provider = context.Request.Form["provider"].FirstOrDefault();
        if (string.IsNullOrEmpty(provider))
        {
            return Results.BadRequest(new { error = "Provider is required." });
        }
        

        var properties = new AuthenticationProperties
        {
            RedirectUri = "/auth/callback/" + provider
        };

        var settings = ServiceLoader.Load<FileDropSettingsService>().Get();

        return provider switch
        {
            "google" => Results.Challenge(properties, ["Google"]),
            "facebook" => Results.Challenge(properties, ["Facebook"]),
            "microsoft" => Results.Challenge(properties, ["Microsoft"]),
            "custom" when string.IsNullOrEmpty(settings.CustomProviderName) == false =>
                Results.Challenge(properties, [settings.CustomProviderName]),
            _ => Results.BadRequest(new { error = "Unsupported provider." })
        };
    }

    /// <summary>
    /// The numbered log lines mark how far a callback got. AuthenticateAsync uses the default
    /// scheme; if it fails, the user is sent to the invalid-login page.
    /// </summary>
    private async Task<IResult> Callback(HttpContext context, string provider)
    {
        try
        {
            Logger.ILog($"Request callback [{provider}]: " + 0);
            var authenticateResult = await context.AuthenticateAsync();

            if (authenticateResult?.Succeeded != true)
            {
                Logger.ILog($"Request callback [{provider}]: " + 1);
                context.Response.Redirect("/invalid-login?success=false");
                return Results.Redirect("/invalid-login?success=false");
            }

            var settings = ServiceLoader.Load<FileDropSettingsService>().Get();
            if (provider == "custom")
                provider = settings.CustomProviderName?.EmptyAsNull() ?? "custom";


            var claims = authenticateResult.Principal?.Claims.ToArray() ?? Array.Empty<Claim>();

            Logger.ILog($"Request callback [{provider}]: " + 2);
            
            // Several candidate claim types cover providers that name the same value differently,
            // e.g. "email" or "emailaddress".
            var providerId = GetClaimValue(claims, "nameidentifier");
            var email = GetClaimValue(claims, "email", "emailaddress");
            var name = GetClaimValue(claims, "name", "givenname");
            var picture = GetClaimValue(claims, "picture");
            
            Logger.ILog($"Request callback [{provider}]: providerId: {providerId}");
            Logger.ILog($"Request callback [{provider}]: email: {email}");
            Logger.ILog($"Request callback [{provider}]: name: {name}");
            Logger.ILog($"Request callback [{provider}]: picture: {picture}");

            // A provider id, a name and an email are all required. The picture is optional.
            if (string.IsNullOrWhiteSpace(providerId) || string.IsNullOrWhiteSpace(name) ||
                string.IsNullOrWhiteSpace(email))
            {
                Logger.ILog($"Request callback [{provider}]: " + 2);
                context.Response.Redirect("/invalid-login?success=invalid-data");
                return Results.Redirect("/invalid-login?success=invalid-data");
            }

            Logger.ILog($"Request callback [{provider}]: " + 3);
            var svc = ServiceLoader.Load<FileDropUserService>();
                
            FileDropUser? user;
            if (settings.AllowRegistrations)
            {
                // With registration open, the user service finds or creates the local account, and
                // new accounts receive the configured NewUserTokens. One specific failure message
                // is routed to a dedicated page; every other failure goes to invalid-login.
                var userResult = await svc.GetOrCreateLocalUser(provider, providerId, email, name, settings.NewUserTokens);
                if (userResult.Failed(out var failedMessage))
                {
                    Logger.ILog($"Request callback [{provider}]: " + 4);
                    if (failedMessage == "Cannot create any more users.")
                    {
                        context.Response.Redirect("/login/cannot-create-more-users");
                        return null;
                    }
                    context.Response.Redirect($"/invalid-login?success=invalid-user");
                    return Results.Redirect("/invalid-login?success=invalid-user");
                }
                 
                user = userResult.Value;
            }
            else
            {
                // With registration closed, only an existing account may sign in, and its stored
                // email, provider and provider uid must all match this login. A mismatch means the
                // email belongs to a different account or provider.
                user = await svc.GetByEmail(email);
                if (user == null)
                {
                    context.Response.Redirect("/login/registration-not-allowed");
                    return Results.BadRequest();
                }
                if (user.Name.Equals(email, StringComparison.OrdinalIgnoreCase) == false 
                    || user.Provider.Equals(provider, StringComparison.OrdinalIgnoreCase) == false 
                    || user.ProviderUid.Equals(providerId, StringComparison.OrdinalIgnoreCase) == false)
                {
                    context.Response.Redirect("/login/user-already-exists");
                    return Results.BadRequest();
                }
            }
                
                
            // The disabled check applies to both found and newly created users.
            if (user.Enabled == false)
            {
                context.Response.Redirect($"/login/user-disabled");
                return Results.BadRequest();
            }
            
            // Save base64 image if a picture is provided
            if (picture != null && picture.StartsWith("http", StringComparison.InvariantCultureIgnoreCase)
                    && (user.Picture != picture || string.IsNullOrWhiteSpace(user.PictureBase64))
               )
            {
                user.PictureBase64 = await DownloadPicture(picture) ?? string.Empty;
                user.Picture = picture;
                if(string.IsNullOrWhiteSpace(user.PictureBase64) == false)
                    await svc.Update(user);
            }
                

            Logger.ILog($"Request callback [{provider}]: " + 5);
            // The resolved provider name becomes both the identity's authentication type and its
            // AuthenticationMethod claim.
            await SignInUser(context, user, provider);
            Logger.ILog($"Request callback [{provider}]: " + 6);
            context.Response.Redirect($"/");
            return Results.Redirect($"/");
        }
        catch (Exception ex)
        {
            Logger.ILog($"Request callback [{provider}]: " + 7);
            // The exception message is URL-encoded into the query so the invalid-login page can
            // show it.
            context.Response.Redirect("/invalid-login?exception=" + System.Web.HttpUtility.UrlEncode(ex.Message));
            return Results.Redirect("/invalid-login?exception=" + System.Web.HttpUtility.UrlEncode(ex.Message));
        }
    }

    /// <summary>
    /// Turns the image into a data URI, e.g. a PNG response becomes "data:image/png;base64,…". It
    /// falls back to image/jpeg when the response has no content type, and returns null on a
    /// non-success status or on any exception.
    /// </summary>
    private async Task<string?> DownloadPicture(string pictureUrl)
    {
        try
        {
            var response = await HttpHelper.Client.GetAsync(pictureUrl);
            if (response.IsSuccessStatusCode)
            {
                var bytes = await response.Content.ReadAsByteArrayAsync();
                var base64 = Convert.ToBase64String(bytes);
                var mimeType = response.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
                return $"data:{mimeType};base64,{base64}";
            }
        }
        catch (Exception)
        {
            // Ignore exceptions and return null
        }

        return null;
    }
}
