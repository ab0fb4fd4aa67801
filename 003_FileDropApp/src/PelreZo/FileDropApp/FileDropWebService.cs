/*
 * Hosts the file drop web server inside the process. Start builds a WebApplication and configures
 * Kestrel on the port from the settings, using HTTPS when a certificate file exists or can be
 * generated inside Docker. It then registers cookie authentication with optional Google, Microsoft
 * account and custom OAuth sign-in, installs the middleware pipeline and finally constructs the
 * endpoint services against the built app. These steps must run in that order, because services
 * can only be added before builder.Build is called. The host runs as a background task tied to a
 * cancellation token source, which Stop cancels and Restart waits on before starting again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using PelreZo.Common;
using PelreZo.FileDropApp.Middleware;
using PelreZo.FileDropApp.WebServices;
using PelreZo.Helpers;
using PelreZo.Services.FileDropServices;
using PelreZo.Shared;
using PelreZo.Shared.Models;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Google;
using Microsoft.AspNetCore.Authentication.MicrosoftAccount;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.ResponseCompression;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using PelreZo.Services;
using PelreZo.ServerShared;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;

namespace PelreZo.FileDropApp
{
    /// <summary>
    /// A middle man manager to make use of file drop is we remove the 
    /// Microsoft.AspNetCore.App dependency
    /// </summary>
    public class FileDropWebService:IFileDropWebServerService
    {
        /// <summary>
        /// Assigned by ConfigureMiddleware when the builder is built; it stays null if Start throws
        /// before that point, and then no run task is started.
        /// </summary>
        private WebApplication? app;
        internal static readonly string BasePath = Directory.GetCurrentDirectory();
        /// <summary>
        /// Created fresh for each run and set back to null by Stop, so calling Stop when nothing is
        /// running does nothing.
        /// </summary>
        private CancellationTokenSource? cancellationTokenSource;
        /// <summary>
        /// Holds the ContinueWith task rather than RunAsync itself, so it completes only after the
        /// host has shut down and any startup fault has been logged.
        /// </summary>
        private Task? runTask;
        internal static readonly PelreZo.Common.ILogger Logger;
        /// <summary>
        /// Path prefixes an unauthenticated request may reach without being sent to /login.
        /// Matching is by prefix, so "/signin-" covers every external provider callback, including
        /// "/signin-custom".
        /// </summary>
        internal static readonly HashSet<string> AllowedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {       
            "/login"
            ,"/auth"
            ,"/favicon.ico"
            ,"/resource"
            ,"/signin-"
            ,"/custom"
            ,"/invalid-login"
        };

        internal static HttpClient HttpClient = new HttpClient();

        /// <summary>
        /// Builds the shared logger once per process, writing to a "FileDrop" file in the logging
        /// directory before any instance starts a host.
        /// </summary>
        static FileDropWebService()
        {
            var logger = new Logger();
            logger.RegisterWriter(new FileLogger(DirectoryHelper.LoggingDirectory, "FileDrop", false));
            logger.ILog("Started File Drop Logger");
            Logger = logger;
        }
        
        private AuthService _authService;

        private WebApplicationBuilder CreateWebApplicationBuilder()
        {
            return WebApplication.CreateBuilder(new WebApplicationOptions()
            {
                Args = Array.Empty<string>(),
                ContentRootPath = BasePath,
            });
        }


        /// <summary>
        /// Set by ConfigureWebHost whenever a certificate is used; ConfigureMiddleware reads it to
        /// decide whether to add HTTPS redirection, so the two must run in that order.
        /// </summary>
        private bool ListeningOnHttps { get; set; }

        private void ConfigureWebHost(WebApplicationBuilder builder)
        {
            var settingsService = ServiceLoader.Load<FileDropSettingsService>();
            var settings = settingsService.Get();

            Logger.ILog($"FileDrop will start on port: {settings.CustomPort}");
            Console.WriteLine($"FileDrop will start on port: {settings.CustomPort}");

            // configure the cert file
            string certFile = Path.Combine(DirectoryHelper.DataDirectory, "certificates", "filedrop.pfx");
            // There are three outcomes: an existing pfx enables HTTPS, Docker without a pfx
            // generates and saves one and also enables HTTPS, and anything else leaves certFile
            // null so Kestrel listens on plain HTTP.
            if (System.IO.File.Exists(certFile) == false)
            {
                if (Globals.IsDocker)
                {
                    // generate a self signed certificate
                    Logger.ILog("Certificate not found. Generating self-signed certificate.");
                    Console.WriteLine("Generating self-signed certificate...");
                    var cert = GenerateSelfSignedCertificate("CN=PelreZo");
                    // Creates the certificates folder on first run so the generated pfx can be
                    // written to it.
                    Directory.CreateDirectory(Path.GetDirectoryName(certFile));
                    System.IO.File.WriteAllBytes(certFile, cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx));
                    ListeningOnHttps = true;
                }
                else
                {
                    // not in docker, nothing else to do here, it should listen on http:
                    Logger.ILog("Listening on HTTP");
                    Console.WriteLine("Listening on HTTP");
                    // A null certFile is what makes the listen callback below skip UseHttps.
                    certFile = null;
                }
            }
            else
            {
                Logger.ILog("Certificate file exists: " + certFile);
                Console.WriteLine("Certificate file exists: " + certFile);
                ListeningOnHttps = true;
            }


            builder.WebHost.ConfigureKestrel(options =>
            {
                // Removes Kestrel's request body cap so large file uploads are not rejected at the
                // server level.
                options.Limits.MaxRequestBodySize = long.MaxValue;

                // Binds a single endpoint on all interfaces at the configured port; the same port
                // serves HTTP or HTTPS depending on certFile.
                options.ListenAnyIP(settings.CustomPort, listenOptions =>
                {
                    Logger.ILog("Configuring listening Any IP");
                    Console.WriteLine("Configuring listening Any IP");
                    if (certFile == string.Empty)
                        listenOptions.UseHttps(); // default cert
                    else if (certFile != null)
                        listenOptions.UseHttps(certFile);
                });
            });

            // Configure file upload size limits
            builder.Services.Configure<FormOptions>(x =>
            {
                // Raises the form value limit to match the unlimited Kestrel body size, so
                // multipart uploads are not cut off by the form reader.
                x.ValueLengthLimit = int.MaxValue;
                x.MultipartBodyLengthLimit = long.MaxValue; // if don't set default value is: 128 MB
            });

            builder.Services.Configure<ForwardedHeadersOptions>(options =>
            {
                // Client IP and scheme are taken from X-Forwarded-For and X-Forwarded-Proto only
                // when the request comes from one of the two listed proxies.
                options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
                options.KnownProxies.Add(System.Net.IPAddress.Parse("192.168.1.30"));
                options.KnownProxies.Add(System.Net.IPAddress.Parse("192.168.1.1"));
            });
        }


        private static X509Certificate2 GenerateSelfSignedCertificate(string subjectName)
        {
            // Uses a 2048-bit RSA key; the key is disposed when the method returns.
            using var rsa = System.Security.Cryptography.RSA.Create(2048);
            var request = new System.Security.Cryptography.X509Certificates.CertificateRequest(
                subjectName,
                rsa,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1);

            // Marks the certificate as an end-entity (not a CA) and adds a key identifier derived
            // from its public key.
            request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension(
                false, false, 0, false));
            request.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509SubjectKeyIdentifierExtension(
                request.PublicKey, false));

            // Validity runs from one day before now to five years after now, so the certificate is
            // already valid as soon as it is created.
            var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

            // Rebuilds the certificate from exported PFX bytes, so the returned object does not
            // depend on the rsa instance that is disposed at the end of the method.
            return new X509Certificate2(certificate.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx));
        }

        /// <summary>
        /// Must run before ConfigureMiddleware, because that method calls builder.Build and the
        /// service collection is fixed after that.
        /// </summary>
        private void RegisterServices(WebApplicationBuilder builder)
        {
            builder.Services.AddResponseCompression();
            ConfigureAuthentication(builder);
            builder.Services.AddAuthorization();
            builder.Services.AddAntiforgery();
        }

        private void ConfigureMiddleware(WebApplicationBuilder builder)
        {
            // Building here freezes the configuration; the pipeline below then runs in the order
            // the calls are added.
            app = builder.Build();
            app.UseForwardedHeaders();
            if (ListeningOnHttps)
                app.UseHttpsRedirection();
            
            // Unhandled exceptions are re-executed in this branch, which only logs the error and
            // writes nothing to the response body.
            app.UseExceptionHandler(errorApp =>
            {
                errorApp.Run(async context =>
                {
                    var ex = context.Features.Get<IExceptionHandlerFeature>()?.Error;

                    if (ex != null)
                    {
                        Logger.ELog("Unexpected error: " + ex);
                    }
                });
            });
            
            app.UseMiddleware<LoggingMiddleware>();
            app.UseMiddleware<DisableCacheMiddleware>();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseAntiforgery();
            // Runs after authentication, so context.User is already filled from the cookie when
            // this middleware and the redirect check below execute.
            app.UseMiddleware<UserValidationMiddleware>();
            
            
            
            app.UseForwardedHeaders();
            if (app.Environment.IsDevelopment())
                app.UseDeveloperExceptionPage();
            
            app.Use(async (context, next) =>
            {
                try
                {
                    
                    ClaimsPrincipal user = context.User;
                    // For example, an anonymous request to "/upload" is redirected, while
                    // "/resource/app.css" or "/signin-custom" pass through. Authenticated users
                    // pass on every path.
                    if (user.Identity?.IsAuthenticated != true && IsAllowedPath(context.Request.Path) == false)
                    {
                        context.Response.Redirect("/login");
                        return;
                    }
                    await next();
                }
                catch (Exception ex)
                {
                    
                    Logger.ELog($"Middleware exception: {context.Request.Path}\n{ex}");
                    // Rethrows after logging so the exception handler registered above still sees
                    // the error.
                    throw;
                }
            });
            
            ConfigureWebServices(app);
        }

        private void ConfigureWebServices(WebApplication app)
        {
            // Services are constructed only after all middleware is added, so their endpoints sit
            // behind the authentication checks. The upload, flow and token services share one
            // event service instance.
            _authService = new AuthService(app, Logger);
            _ = new DownloadService(app, Logger);
            var sseService = new ServerSideEventService(app, Logger);
            _ = new UploadService(app, Logger, sseService);
            _ = new FileDropFlowService(app, Logger, sseService);
            _ = new CustomService(app, Logger);
            _ = new ResourceService(app, Logger);
            _ = new IndexService(app, Logger);
            _ = new LoginService(app, Logger);
            _ = new TokenService(Logger, sseService);
        }

        internal static bool IsAllowedPath(PathString path)
        {
            // A null path becomes empty and matches nothing. For example, "/Login?x=1" lowercases
            // to "/login?x=1" and matches the "/login" prefix.
            var p = path.Value?.ToLowerInvariant() ?? string.Empty;
            foreach (var allowed in AllowedPaths)
            {
                if (p.StartsWith(allowed, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private void ConfigureAuthentication(WebApplicationBuilder builder)
        {
            var settingsService = ServiceLoader.Load<FileDropSettingsService>();
            var settings = settingsService.Get();
            var auth = builder.Services.AddAuthentication(options =>
                {
                    options.DefaultAuthenticateScheme = "Cookies"; 
                    options.DefaultSignInScheme = "Cookies";       
                    // There is no default challenge scheme, so unauthenticated access is handled
                    // by the redirect middleware instead of an automatic provider challenge.
                    options.DefaultChallengeScheme = null; 
                })
                .AddCookie("Cookies", options =>
                {
                    options.LoginPath = "/auth/login";      
                    options.LogoutPath = "/auth/logout";    
                    // A setting below 1 falls back to 30 minutes; for example, 0 gives 30 and 90
                    // gives 90. With sliding expiration, activity renews the cookie within that
                    // window.
                    options.ExpireTimeSpan = TimeSpan.FromMinutes(settings.SessionExpireInMinutes < 1 ? 30 : settings.SessionExpireInMinutes);
                    options.Cookie.HttpOnly = true;          
                    options.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax; 
                    options.SlidingExpiration = true;        
                });
            
            // Each external provider is registered only when both its client id and secret are
            // non-blank; the custom provider additionally needs a name and an authority.
            if(string.IsNullOrWhiteSpace(settings?.GoogleClientId) == false)
            {
                if (string.IsNullOrWhiteSpace(settings?.GoogleClientSecret) == false)
                {
                    auth.AddGoogle(options =>
                    {
                        options.ClientId = settings.GoogleClientId;
                        options.ClientSecret = settings.GoogleClientSecret;

                        // Copies the provider's "picture" JSON field into a "picture" claim, the
                        // same claim name the other two providers fill.
                        options.ClaimActions.MapJsonKey("picture", "picture");
                    });
                }
            }
            
            if(string.IsNullOrWhiteSpace(settings?.MicrosoftClientId) == false)
            {
                if (string.IsNullOrWhiteSpace(settings?.MicrosoftClientSecret) == false)
                {
                    auth.AddMicrosoftAccount(options =>
                    {
                        options.ClientId = settings.MicrosoftClientId;
                        options.ClientSecret = settings.MicrosoftClientSecret;
                        // Requests permission to read the user's profile so the photo can be
                        // fetched when the ticket is created.
                        options.Scope.Add("https://graph.microsoft.com/User.Read");
                        
                        options.Events = new OAuthEvents
                        {
                            OnCreatingTicket = async context =>
                            {
                                // Failures while fetching the photo are logged and swallowed, so
                                // sign-in still completes without a picture claim.
                                try
                                {
                                    var request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me/photo/$value")
                                {
                                    Headers = { Authorization = new AuthenticationHeaderValue("Bearer", context.AccessToken) }
                                };

                                    var response = await context.Backchannel.SendAsync(request);
                                    if (response.IsSuccessStatusCode)
                                    {
                                        // Stores the photo bytes as a JPEG data URI in the
                                        // "picture" claim; a non-success response simply leaves
                                        // the claim out.
                                        var base64 = "data:image/jpeg;base64,"
                                                     + Convert.ToBase64String(await response.Content.ReadAsByteArrayAsync());

                                        if (context.Principal?.Identity is ClaimsIdentity identity)
                                            identity.AddClaim(new Claim("picture", base64));
                                    }
                                }
                                catch(Exception exc)
                                {
                                    FileDropWebService.Logger.ELog($"Error in OnCreatingTicket: {exc}");
                                }    
                            }
                        };
                    });
                }
            }
            
            if(string.IsNullOrWhiteSpace(settings?.CustomProviderName) == false)
            {
                if(string.IsNullOrWhiteSpace(settings?.CustomProviderAuthority) == false)
                {
                    if(string.IsNullOrWhiteSpace(settings?.CustomProviderClientId) == false)
                    {
                        if(string.IsNullOrWhiteSpace(settings?.CustomProviderClientSecret) == false)
                        {
                            // The provider name is also the authentication scheme name used when a
                            // challenge selects it.
                            auth.AddOAuth(settings.CustomProviderName, options =>
                            {
                                options.ClientId = settings.CustomProviderClientId;
                                options.ClientSecret = settings.CustomProviderClientSecret;
                                options.CallbackPath = new PathString("/signin-custom");
                                // A trailing slash is trimmed before the paths are appended, so an
                                // authority "A/" yields "A/authorize", "A/oauth/token" and
                                // "A/userinfo".
                                var authority = settings.CustomProviderAuthority.TrimEnd('/');
                                options.AuthorizationEndpoint = authority + "/authorize";
                                options.TokenEndpoint = authority + "/oauth/token";
                                options.UserInformationEndpoint = authority + "/userinfo";
                                options.ClaimActions.MapJsonKey(ClaimTypes.NameIdentifier, "sub");
                                options.ClaimActions.MapJsonKey(ClaimTypes.Name, "name");
                                options.ClaimActions.MapJsonKey(ClaimTypes.Email, "email");
                                options.ClaimActions.MapJsonKey("picture", "picture");
                                
                                // Replaces the default scopes with exactly openid, profile and
                                // email, which supply the sub, name, email and picture fields
                                // mapped above.
                                options.Scope.Clear();
                                options.Scope.Add("openid");
                                options.Scope.Add("profile"); 
                                options.Scope.Add("email");
                                
                                options.Events = new OAuthEvents
                                {
                                    OnCreatingTicket = async context =>
                                    {
                                        var userInfoEndpoint = context.Options.UserInformationEndpoint;
                                        
                                        // Build request and fetch profile JSON
                                        var request = new HttpRequestMessage(HttpMethod.Get, userInfoEndpoint);
                                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", context.AccessToken);

                                        var response = await context.Backchannel.SendAsync(request);
                                        if (response.IsSuccessStatusCode)
                                        {
                                            var content = await response.Content.ReadAsStringAsync();
                                            var payload = System.Text.Json.JsonDocument.Parse(content);
                                            // Applies the ClaimActions mappings to the user info
                                            // JSON, turning sub, name, email and picture into
                                            // claims on the ticket.
                                            context.RunClaimActions(payload.RootElement);
                                        }
                                        else
                                        {
                                            // Unlike the Microsoft handler, a failed user info
                                            // call throws, which makes the whole sign-in fail.
                                            throw new HttpRequestException($"An error occurred when retrieving user information: {response.StatusCode}");
                                        }
                                    }
                                };
                            });
                        }
                    }
                }
            }
        }

        public void Start()
        {
            try
            {
                // Cancels any earlier run first, so calling Start twice does not leave two token
                // sources alive.
                Stop();
                var builder = CreateWebApplicationBuilder();
                ConfigureWebHost(builder);
                RegisterServices(builder);
                ConfigureMiddleware(builder);

                if (app != null)
                {
                    cancellationTokenSource = new CancellationTokenSource();
                    // RunAsync is not awaited; the continuation only logs a fault, so startup
                    // errors such as a port already in use show up in the log and not in the
                    // caller.
                    runTask = app.RunAsync(cancellationTokenSource.Token).ContinueWith(run => // run in the background
                    {
                        if (run.IsFaulted)
                            Logger.ELog($"Failed to start FileDrop: {run.Exception?.InnerException}");
                    });
                }
            }
            catch (Exception ex)
            {
                // Configuration errors are logged and not rethrown, so a failed Start leaves the
                // service stopped without throwing.
                Logger.ELog($"Failed to start FileDrop: {ex}");
            }
        }

        public void Stop()
        {
            if (cancellationTokenSource != null)
            {
                // Cancelling the token begins host shutdown; the run task completes later, which
                // is why Restart waits on it.
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
            }
        }

        public void Restart()
        {
            // The task is captured before Stop, because Start replaces runTask with a new task.
            var running = runTask;
            Stop();
            running?.Wait(); // the old host lets go of the port first
            Start();
        }
    }
}
