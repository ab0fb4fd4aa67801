/*
 * Drives the FileDrop web program end to end over HTTP through Browser, against the one instance
 * PortalFixture starts for the class, and checks the results in the stores through the services
 * and managers. Sign-in, registration and password reset are followed through the pages and
 * through the mail files that FileEmailService writes; uploads go to the single flow PortalFixture
 * defines, which allows only txt up to 1000 bytes and sets the token costs. Because the server and
 * the store are shared, each test makes its own user with a fresh email address. Tests that close
 * registrations open them again before they assert.
 */
using System.Net;
using System.Text.RegularExpressions;
using PelreZo.Helpers;
using PelreZo.Managers;
using PelreZo.ServerShared.Models;
using PelreZo.Services;
using PelreZo.Services.FileDropServices;
using PelreZo.Shared.Models;
using Xunit;

namespace PelreZo.Tests;

public class FileDropAppTests(PortalFixture portal) : IClassFixture<PortalFixture>
{
    /// <summary>
    /// Each Browser has its own cookie store and antiforgery token, so a new one is a signed-out
    /// visitor.
    /// </summary>
    private Browser NewBrowser() => new(portal.Url);

    /// <summary>
    /// The user's provider is StandIn, the name PortalFixture gives the custom provider, so the
    /// sign-in round trip can match the stored user; the returned browser keeps the session cookie.
    /// </summary>
    private async Task<(Browser Browser, FileDropUser User)> SignedIn(int tokens = 10)
    {
        var user = TestEnvironment.AddUser(provider: "StandIn", tokens: tokens);
        var browser = NewBrowser();
        await browser.SignIn(user, portal.StandIn.Url);
        return (browser, user);
    }

    /// <summary>
    /// Fields are added before the file part. The file body cycles through a to z, so 26 bytes give
    /// the alphabet exactly once, which the download test compares against.
    /// </summary>
    private static MultipartFormDataContent Upload(string fileName, int size, params (string Key, string Value)[] fields)
    {
        var form = new MultipartFormDataContent();
        foreach (var field in fields)
            form.Add(new StringContent(field.Value), field.Key);
        form.Add(new ByteArrayContent(Enumerable.Range(0, size).Select(x => (byte)('a' + x % 26)).ToArray()), "file", fileName);
        return form;
    }

    /// <summary>
    /// Codec h264 costs 0 tokens in the flow, so an upload with these fields costs only the flow's
    /// base 2 tokens.
    /// </summary>
    private static readonly (string, string)[] Fields = [("field_Subtitles", "true"), ("field_Codec", "h264")];

    /// <summary>
    /// Single throws when the user has no file, so this is called only after an upload request has
    /// returned; each test's fresh user has at most the one file it uploaded.
    /// </summary>
    private static async Task<LibraryFile> UploadedFile(FileDropUser user)
        => (await new LibraryFileManager().GetAll(new() { FileDropUserUid = user.Uid, Rows = 1 })).Single();

    /// <summary>
    /// Polls the mail folder every 100 ms for up to 100 rounds, about ten seconds, for a file that
    /// starts with this To line and a subject prefixed with FileDrop. Matching on the address keeps
    /// mails written for other tests out.
    /// </summary>
    private static async Task<string> WaitForMail(string email, string subject)
    {
        for (int i = 0; i < 100; i++)
        {
            var mail = Directory.Exists(FileEmailService.MailDirectory)
                ? Directory.GetFiles(FileEmailService.MailDirectory).Select(File.ReadAllText)
                    .FirstOrDefault(x => x.StartsWith($"To: {email}\nSubject: FileDrop {subject}"))
                : null;
            if (mail != null)
                return mail;
            await Task.Delay(100);
        }
        throw new TimeoutException("No mail " + subject);
    }

    /// <summary>
    /// Goes through the same settings service PortalFixture used to configure the running portal.
    /// </summary>
    private static async Task AllowRegistrations(bool allow)
    {
        var service = ServiceLoader.Load<FileDropSettingsService>();
        var settings = service.Get();
        settings.AllowRegistrations = allow;
        await service.Save(settings, new AuditDetails());
    }

    [Fact]
    public async Task An_anonymous_request_is_sent_to_the_login_page()
    {
        var browser = NewBrowser();
        // follow: false keeps the redirect response so its Location header can be read.
        var response = await browser.Send(HttpMethod.Get, "/", follow: false);
        Assert.Equal("/login", response.Headers.Location?.ToString());
        string login = await browser.Get("/login");
        Assert.Contains("action=\"/auth/forms\"", login);
        Assert.Contains("Sign in with StandIn", login);
        // This page answers without a session, since the browser here never signed in.
        Assert.Contains("Cannot create more users", await browser.Get("/login/cannot-create-more-users"));
    }

    [Fact]
    public async Task Forms_sign_in_with_an_empty_field_gives_400_and_its_text()
    {
        var browser = NewBrowser();
        // Loading the login page first gives the browser the antiforgery token that the following
        // POST sends.
        await browser.Get("/login");
        // A password of a single space is reported as empty, so whitespace-only input counts as
        // blank.
        var response = await browser.Post("/auth/forms", Browser.Form(("email", "ann@gmail.com"), ("password", " ")));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Email or password is empty.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Registration_mails_a_link_that_ends_at_the_licence_check_and_is_refused_while_closed()
    {
        var browser = NewBrowser();
        await browser.Get("/login");
        // A fresh address per run means no earlier account or mail can match it.
        string email = $"new{Guid.NewGuid():N}@gmail.com";
        var tooShort = await browser.Post("/auth/register", Browser.Form(("email", email), ("password", "short")));
        Assert.Equal("Password must be at least 8 characters.", await tooShort.Content.ReadAsStringAsync());
        var response = await browser.Post("/auth/register", Browser.Form(("email", email), ("password", "long enough")));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        // The first href in the mail body is taken as the confirmation link.
        string link = Regex.Match(await WaitForMail(email, "Registration"), "href=\"([^\"]+)\"").Groups[1].Value;
        // The link itself is accepted, but the user limit stops the account, so afterwards no user
        // with that email exists.
        Assert.Contains("Cannot create any more users.", await browser.Get(link));
        Assert.Null(await ServiceLoader.Load<FileDropUserService>().GetByEmail(email));

        // Registrations are opened again before the asserts, so a failing assert cannot leave them
        // closed for the tests that follow.
        await AllowRegistrations(false);
        var closed = await browser.Post("/auth/register", Browser.Form(("email", "closed" + email), ("password", "long enough")));
        await AllowRegistrations(true);
        Assert.Equal(HttpStatusCode.BadRequest, closed.StatusCode);
        Assert.StartsWith("Registrations are currently closed.", await closed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Forgot_password_mails_a_link_that_resets_the_password_and_mails_the_new_one()
    {
        var user = TestEnvironment.AddUser();
        var browser = NewBrowser();
        await browser.Get("/login");
        // user.Name holds the email address, as AddUser sets it.
        Assert.Equal(HttpStatusCode.OK, (await browser.Post("/auth/forgot-password", Browser.Form(("email", user.Name)))).StatusCode);

        string link = Regex.Match(await WaitForMail(user.Name, "Password Reset"), "href=\"([^\"]+)\"").Groups[1].Value;
        Assert.Contains("successfully reset", await browser.Get(link));
        // The new password is read from the strong element of the second mail and then checked
        // against the stored BCrypt hash.
        string password = Regex.Match(await WaitForMail(user.Name, "New Password"), "<strong>([^<]+)</strong>").Groups[1].Value;
        var stored = await ServiceLoader.Load<FileDropUserService>().GetByUid(user.Uid);
        Assert.True(BCrypt.Net.BCrypt.Verify(password, stored.PasswordHash));
        // the link works once
        Assert.Contains("invalid or has expired", await browser.Get(link));
    }

    [Fact]
    public async Task Sign_in_through_the_provider_shows_the_user_and_the_flows_and_a_failed_one_says_so()
    {
        // Seven tokens make the count in the rendered page easy to pick out.
        var user = TestEnvironment.AddUser(provider: "StandIn", tokens: 7);
        string index = await NewBrowser().SignIn(user, portal.StandIn.Url);
        Assert.Contains(user.DisplayName, index);
        Assert.Contains("<span class=\"tokens\">7</span>", index);
        Assert.Contains($"<a href=\"/flow/{PortalFixture.FlowUid}\">Convert text</a>", index);
        // no e-mail from the provider
        string failed = await NewBrowser().SignIn(new FileDropUser { DisplayName = "Ann" }, portal.StandIn.Url);
        Assert.Contains("Sign-in failed.", failed);
        // a stored user with no provider id fails the match while registrations are closed
        var unmatched = TestEnvironment.AddUser(provider: "StandIn");
        // ProviderUid is cleared in the store, so the provider's email cannot match the user by
        // id, and with registrations closed no new user can be created either.
        unmatched.ProviderUid = null!;
        await new FileDropUserManager().Update(unmatched, null, false);
        await AllowRegistrations(false);
        failed = await NewBrowser().SignIn(unmatched, portal.StandIn.Url);
        await AllowRegistrations(true);
        Assert.Contains("Sign-in failed.", failed);
    }

    [Fact]
    public async Task An_upload_is_queued_takes_tokens_and_pushes_the_balance()
    {
        var (browser, user) = await SignedIn(tokens: 10);
        string page = await browser.Get($"/flow/{PortalFixture.FlowUid}");
        Assert.Contains("name=\"field_Codec\"", page);
        // the tab reconnects with its uid; the old stream ends at its next keep-alive, within ten seconds
        var uid = Guid.NewGuid();
        var stale = await browser.OpenEvents(uid);
        var events = await browser.OpenEvents(uid);
        stale.Close();
        // The extra half second beyond that ten-second interval gives the server time to drop the
        // stale stream before the upload pushes to the shared uid.
        await Task.Delay(10_500);

        var response = await browser.Post($"/service/upload/{PortalFixture.FlowUid}",
            Upload("notes.txt", 100, ("field_Subtitles", "true"), ("field_Codec", "hevc")));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // the flow's 2 tokens and 3 for hevc
        Assert.Equal("5", await events.WaitFor("token-count"));
        // The stored balance agrees with the pushed one: 10 minus 5.
        Assert.Equal(5, (await ServiceLoader.Load<FileDropUserService>().GetByUid(user.Uid)).Tokens);
        Assert.Contains("notes.txt", await events.WaitFor($"queue-{PortalFixture.FlowUid}"));
        var file = await UploadedFile(user);
        // TokenCost records the 5 tokens that were taken, and Name is the path of the stored file
        // on disk.
        Assert.Equal(("notes.txt", 5, true), (file.Additional!.ShortName, file.Additional.TokenCost, File.Exists(file.Name)));
    }

    [Fact]
    public async Task An_upload_is_refused_for_its_extension_size_a_missing_field_or_too_few_tokens()
    {
        // Four tokens cover the base cost of 2 but not 2 plus 3 for hevc, so only the last form is
        // refused on tokens.
        var (browser, user) = await SignedIn(tokens: 4);
        await browser.Get($"/flow/{PortalFixture.FlowUid}");
        async Task<string> Refused(MultipartFormDataContent form)
        {
            var response = await browser.Post($"/service/upload/{PortalFixture.FlowUid}", form);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }
        // Each form breaks one rule, in the order extension, size, missing field, unknown option
        // and tokens.
        Assert.Contains("Invalid file type. Allowed extensions are: txt.", await Refused(Upload("movie.mkv", 10, Fields)));
        // 1001 bytes is one above the flow's MaxFileSize of 1000.
        Assert.Contains("File size exceeds the maximum allowed size", await Refused(Upload("big.txt", 1001, Fields)));
        // The Subtitles field is present, so only Codec is reported as missing.
        Assert.Contains("Missing field: Codec", await Refused(Upload("notes.txt", 10, ("field_Subtitles", "false"))));
        Assert.Contains("Invalid field: Codec", await Refused(Upload("notes.txt", 10, ("field_Subtitles", "false"), ("field_Codec", "av1"))));
        Assert.Contains("Not enough tokens.", await Refused(Upload("notes.txt", 10, ("field_Subtitles", "false"), ("field_Codec", "hevc"))));

        // No refused upload leaves a library file behind or takes any tokens.
        Assert.Empty(await new LibraryFileManager().GetAll(new() { FileDropUserUid = user.Uid, Rows = 10 }));
        Assert.Equal(4, (await ServiceLoader.Load<FileDropUserService>().GetByUid(user.Uid)).Tokens);
    }

    [Fact]
    public async Task A_processed_file_is_pushed_and_downloads_under_the_upload_name()
    {
        var (browser, user) = await SignedIn();
        await browser.Get($"/flow/{PortalFixture.FlowUid}");
        var events = await browser.OpenEvents();
        // The upper-case extension still passes the txt rule, so the extension check ignores case.
        await browser.Post($"/service/upload/{PortalFixture.FlowUid}", Upload("Report.TXT", 26, Fields));

        // The processed event carries the upload name, just as the queue event does.
        Assert.Contains("Report.TXT", await events.WaitFor($"processed-{PortalFixture.FlowUid}"));
        var file = await UploadedFile(user);
        Assert.Contains("Report.TXT", await browser.Get($"/flow/{PortalFixture.FlowUid}"));
        var download = await browser.Send(HttpMethod.Get, $"/download/{file.Uid}");
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        // the output's extension, the upload's name
        Assert.Equal("Report.txt", download.Content.Headers.ContentDisposition?.FileName);
        // The download returns the 26 uploaded bytes unchanged.
        Assert.Equal("abcdefghijklmnopqrstuvwxyz", await download.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Another_users_file_cannot_be_downloaded_or_deleted()
    {
        var (owner, ownerUser) = await SignedIn();
        await owner.Get($"/flow/{PortalFixture.FlowUid}");
        await owner.Post($"/service/upload/{PortalFixture.FlowUid}", Upload("mine.txt", 10, Fields));
        var file = await UploadedFile(ownerUser);

        var (other, _) = await SignedIn();
        await other.Get($"/flow/{PortalFixture.FlowUid}");
        // The other user's download gets 401 and the delete gets 400, and the file is still in the
        // store after both.
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.Send(HttpMethod.Get, $"/download/{file.Uid}")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await other.Post($"/file/delete/{file.Uid}", Browser.Form())).StatusCode);
        Assert.NotNull(await ServiceLoader.Load<LibraryFileService>().Get(file.Uid));
    }

    [Fact]
    public async Task A_user_deletes_their_own_file()
    {
        var (browser, user) = await SignedIn();
        await browser.Get($"/flow/{PortalFixture.FlowUid}");
        await browser.Post($"/service/upload/{PortalFixture.FlowUid}", Upload("mine.txt", 10, Fields));
        var file = await UploadedFile(user);

        // An empty form still sends the antiforgery token header from the last page that was
        // loaded.
        var response = await browser.Post($"/file/delete/{file.Uid}", Browser.Form());
        Assert.Equal("File deleted.", await response.Content.ReadAsStringAsync());
        Assert.Null(await ServiceLoader.Load<LibraryFileService>().Get(file.Uid));
    }

    [Fact]
    public async Task Custom_css_is_linked_from_the_pages_and_served()
    {
        var service = ServiceLoader.Load<FileDropSettingsService>();
        var settings = service.Get();
        settings.CustomCss = "body { color: rebeccapurple; }";
        await service.Save(settings, new AuditDetails());
        var (browser, _) = await SignedIn();

        string link = Regex.Match(await browser.Get("/"), "href=\"(/custom/css/\\d+)\"").Groups[1].Value;
        // DateModified.Ticks in the link changes with every save, so the URL changes after each
        // edit of the CSS.
        Assert.Equal($"/custom/css/{service.Get().DateModified.Ticks}", link);
        // the login pages link it too, so it is served without a cookie
        var css = await NewBrowser().Send(HttpMethod.Get, link);
        // The response is served as text/css with the saved text as its body.
        Assert.Equal("text/css", css.Content.Headers.ContentType?.MediaType);
        Assert.Equal(settings.CustomCss, await css.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sign_out_ends_the_session()
    {
        var (browser, _) = await SignedIn();
        // The logout redirects are followed to the login page, whose form shows the session has
        // ended.
        Assert.Contains("action=\"/auth/forms\"", await (await browser.Post("/auth/logout", Browser.Form())).Content.ReadAsStringAsync());
        Assert.Equal("/login", (await browser.Send(HttpMethod.Get, "/", follow: false)).Headers.Location?.ToString());
    }

    [Fact]
    public async Task A_signed_in_user_that_is_disabled_is_signed_out()
    {
        var (browser, user) = await SignedIn();
        // Only the store changes and the browser's cookie stays the same, so the portal has to
        // check the user on each request.
        user.Enabled = false;
        await new FileDropUserManager().Update(user, null, false);
        Assert.Equal("/login", (await browser.Send(HttpMethod.Get, "/", follow: false)).Headers.Location?.ToString());
        // The second request is redirected as well, so the sign-out holds for later requests too.
        Assert.Equal("/login", (await browser.Send(HttpMethod.Get, "/", follow: false)).Headers.Location?.ToString());
    }

    [Fact]
    public async Task A_restart_serves_the_portal_again()
    {
        // The request right after Restart succeeds, so the portal is serving again on the same
        // Url.
        portal.WebService!.Restart();
        Assert.Contains("action=\"/auth/forms\"", await NewBrowser().Get("/login"));
    }
}
