// Stand-in for a mail server: each message is written to a file in Data/Mail, so that the
// registration and password-reset links in it can be followed.
using PelreZo.Common;
using PelreZo.Helpers;

namespace PelreZo.Services;

public class FileEmailService : IEmailService
{
    public static string MailDirectory => Path.Combine(DirectoryHelper.DataDirectory, "Mail");

    public async Task<Result<bool>> Send(string[] to, string subject, string body, bool isHtml = false)
    {
        Directory.CreateDirectory(MailDirectory);
        string file = Path.Combine(MailDirectory, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.eml");
        await File.WriteAllTextAsync(file,
            $"To: {string.Join(", ", to)}\nSubject: {subject}\nContent-Type: {(isHtml ? "text/html" : "text/plain")}\n\n{body}");
        return true;
    }
}
