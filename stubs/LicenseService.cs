// Stand-in for the licensing server, which cannot be had here: it always answers with no licence
// (no FileDrop flag, no users), and nothing can set another.
namespace PelreZo.Services;

public class LicenseService
{
    public License GetLicense() => new() { Flags = Flags.None, FileDropUsers = 0 };
}
