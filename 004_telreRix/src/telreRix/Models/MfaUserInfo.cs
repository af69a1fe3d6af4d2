namespace telreRix.Models
{
    /// <summary>
    /// One MFA user as MfaRepo reads it, with the runtime columns that MfaSettingsPage fills in.
    /// </summary>
    public sealed class MfaUserInfo
    {
        public string UserId { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        /// <summary>
        /// Local time as display text; empty when the stored value does not parse.
        /// </summary>
        public string CreatedAt { get; set; } = string.Empty;
        public bool SupportsTotp { get; set; }
        public bool SupportsPush { get; set; }
        public string MfaApplyMode { get; set; } = string.Empty;
        public string RuntimeSetting { get; set; } = string.Empty;
        public string TokenExpiresAt { get; set; } = string.Empty;
    }
}
