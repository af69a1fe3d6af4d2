namespace syneTo
{
    /// <summary>
    /// Holds the target session context passed on the command line.
    /// The pipe name is already session-specific, so this is mainly
    /// for user association.
    /// </summary>
    public sealed class AuthSessionContext
    {
        /// <summary>
        /// ParseContext sets this only to the current process's session ID.
        /// </summary>
        public int SessionId { get; set; }
        public string SessionUser { get; set; } = string.Empty;
        public string ClientId { get; set; } = string.Empty;
    }
}
