using PelreZo.Plugin;

namespace PelreZo.Shared.Models
{
    /// <summary>
    /// The states a library file passes through
    /// </summary>
    public enum FileStatus
    {
        Unprocessed,
        Processing,
        Processed,
        ProcessingFailed
    }

    /// <summary>
    /// A file of a library, queued for or done with processing
    /// </summary>
    public class LibraryFile
    {
        public Guid Uid { get; set; }
        public string Name { get; set; } = string.Empty;
        public FileStatus Status { get; set; }
        public Guid LibraryUid { get; set; }
        public Guid FlowUid { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long OriginalSize { get; set; }
        public long FinalSize { get; set; }
        public Dictionary<string, object> CustomVariables { get; set; } = new();
        public string RelativePath { get; set; } = string.Empty;
        public ObjectReference? Flow { get; set; }
        public ObjectReference? Library { get; set; }
        public string OutputPath { get; set; } = string.Empty;
        public DateTime? ProcessingEnded { get; set; }
        public DateTime DateCreated { get; set; }
        public LibraryFileAdditional? Additional { get; set; }
    }

    /// <summary>
    /// What a file drop upload carries beside the library file
    /// </summary>
    public class LibraryFileAdditional
    {
        public Guid? FileDropUserUid { get; set; }
        public Guid? FileDropFlowUid { get; set; }
        public string ShortName { get; set; } = string.Empty;
        public int TokenCost { get; set; }
        public string MimeType { get; set; } = string.Empty;
    }

    public class Library
    {
    }

    public enum FlowType
    {
        Standard,
        FileDrop
    }

    /// <summary>
    /// A flow that processes files; FileDrop flows take uploads from the file drop portal
    /// </summary>
    public class Flow
    {
        public Guid Uid { get; set; }
        public string Name { get; set; } = string.Empty;
        public FlowType Type { get; set; }
        public FileDropOptions? FileDropOptions { get; set; }
        public List<FlowField>? Fields { get; set; }
    }

    public class FileDropOptions
    {
        /// <summary>
        /// The tokens an upload costs
        /// </summary>
        public int Tokens { get; set; }

        /// <summary>
        /// The largest upload in bytes
        /// </summary>
        public long MaxFileSize { get; set; }

        public List<string> Extensions { get; set; } = new();
    }

    /// <summary>
    /// A value the user gives with an upload, kept in the file's variables under Variable
    /// </summary>
    public class FlowField
    {
        public string Variable { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public CustomFieldType Type { get; set; }

        /// <summary>
        /// Minimum and Maximum of a number, Options of a select
        /// </summary>
        public Dictionary<string, object> Data { get; set; } = new();
    }

    public enum CustomFieldType
    {
        Bool,
        Int,
        Slider,
        Select,
        MultipleSelect,
        Image
    }

    public class CustomFieldOption
    {
        public string Value { get; set; } = string.Empty;

        /// <summary>
        /// The tokens choosing this option adds
        /// </summary>
        public int Tokens { get; set; }
    }

    /// <summary>
    /// A user of the file drop portal
    /// </summary>
    public class FileDropUser
    {
        public Guid Uid { get; set; }

        /// <summary>
        /// The e-mail address
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Provider { get; set; } = string.Empty;
        public string ProviderUid { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public string PasswordHash { get; set; } = string.Empty;
        public int Tokens { get; set; }
        public DateTime LastAutoTokensUtc { get; set; }

        /// <summary>
        /// The address the picture was downloaded from
        /// </summary>
        public string Picture { get; set; } = string.Empty;
        public string PictureBase64 { get; set; } = string.Empty;
    }

    public class FileDropSettings
    {
        public DateTime DateCreated { get; set; }

        /// <summary>
        /// When these settings were last saved
        /// </summary>
        public DateTime DateModified { get; set; }
        public int NewUserTokens { get; set; }
        public int CustomPort { get; set; }
        public int SessionExpireInMinutes { get; set; }
        public string GoogleClientId { get; set; } = string.Empty;
        public string GoogleClientSecret { get; set; } = string.Empty;
        public string MicrosoftClientId { get; set; } = string.Empty;
        public string MicrosoftClientSecret { get; set; } = string.Empty;
        public string CustomProviderName { get; set; } = string.Empty;
        public string CustomProviderAuthority { get; set; } = string.Empty;
        public string CustomProviderClientId { get; set; } = string.Empty;
        public string CustomProviderClientSecret { get; set; } = string.Empty;
        public string hCaptchaSiteId { get; set; } = string.Empty;
        public string hCaptchaSecret { get; set; } = string.Empty;
        public bool RequireEmailVerification { get; set; }
        public bool AllowRegistrations { get; set; }
        public string CustomCss { get; set; } = string.Empty;
    }
}

namespace PelreZo.ServerShared.Models
{
    /// <summary>
    /// Who made a change
    /// </summary>
    public class AuditDetails
    {
    }
}

namespace PelreZo.Plugin
{
    /// <summary>
    /// A reference to another object by its UID
    /// </summary>
    public class ObjectReference
    {
        public Guid Uid { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
    }
}
