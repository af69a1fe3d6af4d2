/*
 * Command 30 request carrying a full set of option flags plus a list of per-user enabled changes.
 * The remote and block flags default to false, self-protection starts true and the tray mode
 * starts as Automatic.
 */
using lordaLin.Ipc;
using System.Collections.Generic;

public class MfaUserEnabledChange
{
    public string UserId { get; set; }
    public bool Enabled { get; set; }
}

public class SetOptionRequest
{
    public int Command { get; set; } = 30;

    public bool ProductEnabled { get; set; }
    public bool SelfProtectionEnabled { get; set; } = true;
    public TrayRunMode TrayRunMode { get; set; } = TrayRunMode.Automatic;
    public bool AutoUpdateEnabled { get; set; }
    public bool RemoteAccessControlEnabled { get; set; }
    public bool RemoteManagementExecutionBlockEnabled { get; set; }
    public bool SmbRemoteExecutionBlockEnabled { get; set; }
    public bool RemoteServiceExecutionBlockEnabled { get; set; }
    public bool RemoteAccessApplicationBlockEnabled { get; set; }
    /// <summary>
    /// Starts as an empty list, not null, so readers can enumerate it without a null check unless
    /// it is explicitly set to null.
    /// </summary>
    public List<MfaUserEnabledChange> MfaUsers { get; set; } = new List<MfaUserEnabledChange>();
}
