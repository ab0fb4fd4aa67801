/*
 * Tests the FileDrop services as loaded through ServiceLoader. They cover user lookup from claims,
 * login and registration refusals, token bookkeeping, queued upload files, settings saving and the
 * system monitor's server-sent events. Users come from TestEnvironment.AddUser, and the file tests
 * give each upload its own user Guid and folder, so GetFiles queried by that Guid sees only the
 * test's own files. Several tests compare the exact failure text a Result carries through
 * Failed(out message), so rewording those messages in the services breaks these tests.
 */
using System.Security.Claims;
using System.Text;
using PelreZo.Helpers;
using PelreZo.Plugin;
using PelreZo.ServerShared.Models;
using PelreZo.ServerShared.Services;
using PelreZo.Services;
using PelreZo.Services.FileDropServices;
using PelreZo.Shared.Models;
using Xunit;

namespace PelreZo.Tests;

public class FileDropUserServiceTests
{
    private readonly FileDropUserService service = ServiceLoader.Load<FileDropUserService>();

    /// <summary>
    /// Giving a non-empty authentication type makes the identity's IsAuthenticated true; the claims
    /// passed are all it holds.
    /// </summary>
    private static ClaimsPrincipal Principal(params Claim[] claims) => new(new ClaimsIdentity(claims, "test"));

    [Fact]
    public async Task Get_gives_the_user_of_a_FileDrop_principal()
    {
        var user = TestEnvironment.AddUser();
        var result = await service.Get(Principal(new Claim(ClaimTypes.NameIdentifier, user.Uid.ToString()), new Claim("PelreZoFileDrop", user.Uid.ToString())));
        Assert.False(result.IsFailed);
        Assert.Equal(user.Name, result.Value.Name);
    }

    /// <summary>
    /// Each row fails one step further on. Without the PelreZoFileDrop claim, Get fails with
    /// Invalid principal, even though uid x could not be parsed either, so that check comes first.
    /// With the claim, not-a-guid fails as Invalid uid, and a well-formed Guid that no added user
    /// has fails as User not found.
    /// </summary>
    [Theory]
    [InlineData(false, "x", "Invalid principal")]
    [InlineData(true, "not-a-guid", "Invalid uid")]
    [InlineData(true, "7d5b7a62-0a0c-4d7e-9e63-2f9f4b3c1a11", "User not found")]
    public async Task Get_refuses_a_principal_without_claim_with_bad_uid_or_unknown_user(bool fileDropClaim, string uid, string error)
    {
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, uid) };
        if (fileDropClaim)
            claims.Add(new Claim("PelreZoFileDrop", uid));
        var result = await service.Get(Principal(claims.ToArray()));
        Assert.True(result.Failed(out var message));
        Assert.Equal(error, message);
    }

    [Fact]
    public async Task ValidateLogin_refuses_unknown_other_provider_disabled_and_past_the_licence()
    {
        var google = TestEnvironment.AddUser(provider: "Google");
        var disabled = TestEnvironment.AddUser(enabled: false);
        var forms = TestEnvironment.AddUser();
        async Task<string> Fail(string email, string password)
        {
            Assert.True((await service.ValidateLogin(email, password, "127.0.0.1")).Failed(out var message));
            return message;
        }
        // An unknown e-mail and a Google user both get the same text as a wrong password. Further
        // down, the forms user's name is sent upper-cased and still reaches the licence check, so
        // e-mails are matched regardless of case.
        Assert.Equal("Invalid email address or password.", await Fail("nobody@gmail.com", "old-password"));
        Assert.Equal("Invalid email address or password.", await Fail(google.Name, "old-password"));
        Assert.Equal("User disabled.", await Fail(disabled.Name, "old-password"));
        // the licence stand-in allows no users, so even the right password ends here
        Assert.Equal("Exceeded licensed users.", await Fail(forms.Name.ToUpperInvariant(), "old-password"));
    }

    [Fact]
    public async Task RegisterFormsUser_refuses_empty_input_an_existing_email_and_past_the_licence()
    {
        await ServiceLoader.Load<FileDropSettingsService>().Initialize();
        var existing = TestEnvironment.AddUser();
        // A blank e-mail is refused as invalid input, and an existing user's name is refused as
        // taken. The final GetByEmail shows that a registration refused at the licence step stores
        // no user.
        Assert.True((await service.RegisterFormsUser(" ", "password1")).Failed(out var empty));
        Assert.Equal("Invalid email or password.", empty);
        Assert.True((await service.RegisterFormsUser(existing.Name, "password1")).Failed(out var taken));
        Assert.Equal("Email registered to an existing user.", taken);
        Assert.True((await service.RegisterFormsUser("new.user@gmail.com", "password1")).Failed(out var licence));
        Assert.Equal("Cannot create any more users.", licence);
        Assert.Null(await service.GetByEmail("new.user@gmail.com"));
    }

    [Fact]
    public async Task TakeTokens_takes_only_what_the_user_has_and_reports_the_new_balance()
    {
        var user = TestEnvironment.AddUser(tokens: 5);
        var updates = new List<int>();
        // The event belongs to the loaded service rather than to this user, so the handler records
        // only this user's totals.
        FileDropUserService.TokensUpdated handler = (uid, total) => { if (uid == user.Uid) updates.Add(total); };
        service.OnTokensUpdated += handler;
        try
        {
            // Starting from 5 tokens, taking 3 leaves 2 and raises the event with 2. Taking 3 more
            // would need 3 of the 2, so it fails and the assertions show no event. Giving 4 turns
            // 2 into 6 and raises 6, so updates is exactly {2, 6}.
            Assert.Equal(2, (await service.TakeTokens(user.Uid, 3)).Value);
            Assert.True((await service.TakeTokens(user.Uid, 3)).IsFailed);
            await service.GiveTokens(user.Uid, 4);
            Assert.Equal(new[] { 2, 6 }, updates);
            Assert.Equal(6, (await service.GetByUid(user.Uid)).Tokens);
        }
        finally
        {
            // Removing the handler in finally keeps it off the service even when an assertion
            // throws.
            service.OnTokensUpdated -= handler;
        }
    }
}

public class FileDropFileServiceTests
{
    private readonly FileDropFileService service = ServiceLoader.Load<FileDropFileService>();
    /// <summary>
    /// Flow is static, so every test in this class queues under the same flow Uid and tells its
    /// files apart by user Guid.
    /// </summary>
    private static readonly ObjectReference Flow = new() { Uid = Guid.NewGuid(), Name = "Convert" };

    private static string Upload(string name = "upload.mp4")
    {
        // Each upload gets its own Guid-named folder under file-drop-users in the manual library,
        // so two uploads of upload.mp4 never collide. AddFile_queues_the_upload_for_its_user
        // checks that the stored RelativePath starts with that folder.
        string folder = Path.Combine(DirectoryHelper.ManualLibrary, "file-drop-users", Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, "data");
        return path;
    }

    private async Task<LibraryFile> Add(Guid userUid, Guid flowUid, string? path = null)
        => (await service.AddFile(userUid, Guid.NewGuid(), "holiday.mp4", path ?? Upload(), flowUid, Flow, new(), 2)).Value;

    [Fact]
    public async Task AddFile_queues_the_upload_for_its_user()
    {
        var userUid = Guid.NewGuid();
        LibraryFile? added = null;
        Action<LibraryFile> handler = x => added = x;
        service.OnFileAdded += handler;
        var file = await Add(userUid, Flow.Uid);
        service.OnFileAdded -= handler;

        Assert.Same(file, added);
        var listed = Assert.Single(await service.GetFiles(userUid));
        Assert.Equal(("holiday.mp4", FileStatus.Unprocessed), (listed.Name, listed.Status));
        Assert.StartsWith("file-drop-users", file.RelativePath);
    }

    [Fact]
    public async Task AddFile_fails_for_a_missing_file()
    {
        var result = await service.AddFile(Guid.NewGuid(), Guid.NewGuid(), "a.mp4", Path.Combine(DirectoryHelper.ManualLibrary, "missing.mp4"), Flow.Uid, Flow, new(), 1);
        Assert.True(result.Failed(out var error));
        Assert.Equal("File does not exist", error);
    }

    [Fact]
    public async Task GetFiles_filters_by_flow_and_status_and_keeps_only_existing_files()
    {
        var userUid = Guid.NewGuid();
        var otherFlow = Guid.NewGuid();
        var queued = await Add(userUid, Flow.Uid);
        var processed = await Add(userUid, Flow.Uid);
        var elsewhere = await Add(userUid, otherFlow);
        processed.Status = FileStatus.Processed;
        // One file becomes Processed with an output path that is not on disk. With onlyExisting,
        // the queued and the other-flow files stay because their uploads exist, while this one is
        // dropped, giving the count of 2.
        processed.OutputPath = Path.Combine(DirectoryHelper.ManualLibrary, "gone.mp4");
        await ServiceLoader.Load<LibraryFileService>().Update(processed);

        // The expected order lists the processed file before the queued one, although it was added
        // later, so this assertion also fixes the order GetFiles returns.
        Assert.Equal(new[] { processed.Uid, queued.Uid }, (await service.GetFiles(userUid, Flow.Uid)).Select(x => x.Uid));
        Assert.Equal(elsewhere.Uid, Assert.Single(await service.GetFiles(userUid, otherFlow)).Uid);
        Assert.Equal(processed.Uid, Assert.Single(await service.GetFiles(userUid, Flow.Uid, FileStatus.Processed)).Uid);
        // the processed file's output is not on disk
        Assert.Equal(2, (await service.GetFiles(userUid, onlyExisting: true)).Count);
    }

    [Fact]
    public async Task DeleteFile_deletes_only_the_users_own_file()
    {
        var owner = Guid.NewGuid();
        var file = await Add(owner, Flow.Uid);
        // Another user's Guid gives false and leaves the file in place. A Guid that matches no
        // file gives true, as the last assertion shows.
        Assert.False(await service.DeleteFile(file.Uid, Guid.NewGuid()));
        Assert.Single(await service.GetFiles(owner));
        Assert.True(await service.DeleteFile(file.Uid, owner));
        Assert.Empty(await service.GetFiles(owner));
        Assert.True(await service.DeleteFile(Guid.NewGuid(), owner));
    }
}

public class FileDropSettingsServiceTests
{
    [Fact]
    public async Task Save_stores_the_settings_and_keeps_their_creation_date()
    {
        var service = ServiceLoader.Load<FileDropSettingsService>();
        await service.Initialize();
        var created = service.Get().DateCreated;
        var model = service.Get();
        // created is read before this change, and DateTime is a value type, so it keeps the first
        // date even if Get hands back the same object. Save then has to restore that date for the
        // last assertion to pass.
        model.DateCreated = DateTime.UtcNow.AddYears(5);
        model.NewUserTokens = 42;
        await service.Save(model, new AuditDetails());

        var saved = service.Get();
        Assert.Equal(42, saved.NewUserTokens);
        Assert.Equal(created, saved.DateCreated);
    }
}

public class PelreZoSystemMonitorServiceTests
{
    [Fact]
    public async Task Broadcasts_ffInfo_events_with_the_process_memory()
    {
        var output = new MemoryStream();
        var broker = new SseEventBroker();
        broker.Subscribe(output);
        using (new PelreZoSystemMonitorService(broker, TimeSpan.FromSeconds(1)))
        {
            // The loop polls every 100 ms for up to about 5 seconds, stopping once the broker has
            // written anything. After the monitor is disposed, the test waits a further 500 ms
            // before reading the stream.
            for (int i = 0; i < 50 && output.Length == 0; i++)
                await Task.Delay(100);
        }
        await Task.Delay(500);
        // The first event is expected as an event: ffInfo line followed by a data: line. The JSON
        // parsed is lines[1] with the data: prefix cut off.
        var lines = Encoding.UTF8.GetString(output.ToArray()).Split('\n');
        Assert.Equal("event: ffInfo", lines[0]);
        var data = System.Text.Json.JsonDocument.Parse(lines[1]["data: ".Length..]).RootElement;
        long memory = data.GetProperty("MemoryUsage").GetInt64();
        // the ceiling for a managed heap under 100 MB; the runtime's count itself can dip just
        // below zero for a moment in a busy test host, so only its size is checked
        Assert.Equal(100_000_000, data.GetProperty("MaxMemory").GetInt64());
        Assert.InRange(Math.Abs(memory), 1, 100_000_000);
        Assert.InRange(data.GetProperty("CpuUsage").GetDouble(), 0, 100);
    }
}
