/*
 * Numeric codes for event logging: the component that raised an event, the message language, the
 * severity, the message identifier, and the option and state values that option-change events
 * carry. The numbers are stored as integers, so changing an existing value changes how old rows
 * are read. Several members are aliases that share another member's number.
 */
namespace lordaLin.EventLog
{
    /// <summary>
    /// Client, ACCESS_SERVICE and SELTEZA_AGENT reuse the numbers of Tray, Service and Nsc, so a
    /// stored 2 reads back as either Tray or Client. Enum.ToString on a shared value may return
    /// either name.
    /// </summary>
    public enum EventLogComponent
    {
        None = 0,
        Service = 1,
        Tray = 2,
        Auth = 3,
        License = 4,
        Update = 5,
        Network = 6,
        Database = 7,
        User = 8,
        Nsc = 9,
        Client = Tray,
        ACCESS_SERVICE = Service,
        SELTEZA_AGENT = Nsc,
        /// <summary>
        /// After the aliases, numbering continues from 10 with no gaps.
        /// </summary>
        CYVOZA = 10,
        FULL_ACTIVE_DIRECTORY = 11,
        FULL_ACTIVE_DIRECTORY_AGENT = 12,
        NPS = 13,
        SELTEZA_EVENT_LOG_SERVICE = 14
    }

    /// <summary>
    /// Starts at zero, unlike the level enum.
    /// </summary>
    public enum EventLogLanguage
    {
        Ko = 0,
        En = 1,
        Ja = 2
    }

    /// <summary>
    /// Starts at 1. The event_logs level column defaults to 0, and 0 matches no member here.
    /// </summary>
    public enum EventLogLevel
    {
        Info = 1,
        Warn = 2,
        Error = 3,
        Information = Info,
        Warning = Warn
    }

    /// <summary>
    /// Ids are grouped in thousands that mostly follow EventLogComponent: 1xxx service and agent,
    /// 2xxx tray, 3xxx authentication, 4xxx license, 5xxx update, 6xxx network, 7xxx database and
    /// general errors, 8xxx option and user changes and blocks.
    /// </summary>
    public enum EventLogMessageId
    {
        EVENT_LOG_SERVICE_STARTED = 1000,
        EVENT_LOG_SERVICE_STOPPED = 1001,
        EVENT_LOG_SERVICE_START_FAILED = 1002,
        EVENT_LOG_SERVICE_STOP_FAILED = 1003,
        EVENT_LOG_DRIVER_LOAD_FAILED = 1004,

        EVENT_LOG_NSC_AGENT_STARTED = 1010,
        EVENT_LOG_NSC_AGENT_START_FAILED = 1011,
        EVENT_LOG_NSC_AGENT_STOPPED = 1012,
        EVENT_LOG_NSC_AGENT_STOP_FAILED = 1013,

        EVENT_LOG_NSC_AGENT_REGISTERED = 1020,
        EVENT_LOG_NSC_AGENT_REGISTER_FAILED = 1021,
        EVENT_LOG_NSC_AGENT_UNREGISTERED = 1022,
        EVENT_LOG_NSC_AGENT_UNREGISTER_FAILED = 1023,

        EVENT_LOG_NSC_CONNECTION_RESTORED = 1030,

        EVENT_LOG_NSC_CONTROL_APPLIED = 1040,
        EVENT_LOG_NSC_CONTROL_APPLY_FAILED = 1041,
        EVENT_LOG_NSC_APPLY_RESULT_REPORT_FAILED = 1042,

        EVENT_LOG_NSC_MFA_SYNC_FAILED = 1050,
        EVENT_LOG_NSC_MFA_USER_LIMIT_EXCEEDED = 1051,

        EVENT_LOG_TRAY_STARTED = 2000,
        EVENT_LOG_TRAY_STOPPED = 2001,
        /// <summary>
        /// These aliases name the same stored numbers as the tray start and stop ids.
        /// </summary>
        ClientAppStarted = EVENT_LOG_TRAY_STARTED,
        ClientAppClosed = EVENT_LOG_TRAY_STOPPED,

        EVENT_LOG_AUTH_STARTED = 3000,
        EVENT_LOG_AUTH_SUCCESS = 3001,
        EVENT_LOG_AUTH_FAILED = 3002,
        EVENT_LOG_AUTH_IPC_FAILED = 3003,
        EVENT_LOG_RECOVERY_CODE_USED = 3004,
        EVENT_LOG_RECOVERY_CODE_FAILED = 3005,
        EVENT_LOG_AUTH_RESULT = 3006,
        EVENT_LOG_PUSH_AUTH_CANCELED_BY_USER = 3007,

        EVENT_LOG_AUTH_PROCESS_STARTED = 3010,
        EVENT_LOG_AUTH_PROCESS_STOPPED = 3011,
        EVENT_LOG_AUTH_PROCESS_START_FAILED = 3012,
        AUTH_MFA_UI_Started = EVENT_LOG_AUTH_PROCESS_STARTED,
        AUTH_MFA_UI_Stopped = EVENT_LOG_AUTH_PROCESS_STOPPED,
        /// <summary>
        /// AUTH_MFA_UI_Failed shares 3003 with the IPC failure id, not 3012, the process start
        /// failure.
        /// </summary>
        AUTH_MFA_UI_Failed = EVENT_LOG_AUTH_IPC_FAILED,

        EVENT_LOG_MFA_USER_REGISTER_STARTED = 3020,
        EVENT_LOG_MFA_USER_REGISTERED = 3021,
        EVENT_LOG_MFA_USER_REGISTER_FAILED = 3022,
        EVENT_LOG_MFA_USER_DELETED = 3023,
        EVENT_LOG_MFA_USER_DELETE_FAILED = 3024,
        EVENT_LOG_MFA_USER_REGISTRATION_CANCELED = 3025,

        EVENT_LOG_RDP_REMOTE_CONNECTED = 3030,
        EVENT_LOG_RDP_REMOTE_DISCONNECTED = 3031,
        EVENT_LOG_RDP_SESSION_LOGGED_OFF = 3032,

        EVENT_LOG_LICENSE_REGISTER_SUCCESS = 4000,
        EVENT_LOG_LICENSE_REGISTER_FAILED = 4001,
        EVENT_LOG_LICENSE_EXPIRED = 4002,
        EVENT_LOG_FEATURE_LICENSE_REGISTER_SUCCESS = 4003,
        EVENT_LOG_FEATURE_LICENSE_REGISTER_FAILED = 4004,
        EVENT_LOG_FEATURE_LICENSE_APPLY_FAILED = 4005,
        EVENT_LOG_FEATURE_LICENSE_DISABLED = 4006,

        EVENT_LOG_UPDATE_CHECK_STARTED = 5000,
        EVENT_LOG_UPDATE_AVAILABLE = 5001,
        EVENT_LOG_UPDATE_DOWNLOAD_STARTED = 5002,
        EVENT_LOG_UPDATE_DOWNLOAD_SUCCESS = 5003,
        EVENT_LOG_UPDATE_DOWNLOAD_FAILED = 5004,
        EVENT_LOG_UPDATE_INSTALL_SUCCESS = 5005,
        EVENT_LOG_UPDATE_INSTALL_FAILED = 5006,
        EVENT_LOG_UPDATE_CHECK_FAILED = 5007,
        EVENT_LOG_UPDATE_INITIALIZATION_FAILED = 5008,
        EVENT_LOG_UPDATE_NETWORK_FAILED = 5009,
        EVENT_LOG_UPDATE_MANIFEST_DECRYPTION_FAILED = 5010,
        EVENT_LOG_UPDATE_MANIFEST_PROCESSING_FAILED = 5011,
        /// <summary>
        /// Bootstrap and engine-file events use their own 5100 range inside the update block.
        /// </summary>
        EVENT_LOG_UPDATE_BOOTSTRAP_UPDATED = 5100,
        EVENT_LOG_UPDATE_BOOTSTRAP_UPDATE_FAILED = 5101,
        EVENT_LOG_UPDATE_ENGINE_FILE_UPDATED = 5102,

        EVENT_LOG_NETWORK_CONNECT_FAILED = 6000,
        EVENT_LOG_USER_MFA_NOT_FOUND = 6001,

        EVENT_LOG_DATABASE_ERROR = 7000,
        EVENT_LOG_CONFIG_LOAD_FAILED = 7001,
        EVENT_LOG_PROCESS_START_FAILED = 7002,
        /// <summary>
        /// 7999 sits at the top of the 7xxx block, away from the numbered errors.
        /// </summary>
        EVENT_LOG_UNEXPECTED_ERROR = 7999,

        EVENT_LOG_OPTION_CHANGED = 8000,
        EVENT_LOG_MFA_USER_STATUS_CHANGED = 8001,
        /// <summary>
        /// These three blocked-execution ids are in EventRepo's dedicated list, so its Query leaves
        /// them out.
        /// </summary>
        EVENT_LOG_SMB_EXECUTION_BLOCKED = 8100,
        EVENT_LOG_REMOTE_EXECUTION_BLOCKED = 8101,
        EVENT_LOG_REMOTE_TASK_BLOCKED = 8102
    }

    /// <summary>
    /// Each number names an option kind. 0 stands for no option.
    /// </summary>
    public enum EventLogOption
    {
        None = 0,
        ProductEnabled = 1,
        AutoUpdateEnabled = 2,
        SelfProtectionEnabled = 3,
        RemoteAccessControlEnabled = 4,
        RemoteManagementExecutionBlockEnabled = 5,
        SmbRemoteExecutionBlockEnabled = 6,
        RemoteServiceExecutionBlockEnabled = 7,
        RemoteAccessApplicationBlockEnabled = 8,
        TrayRunMode = 9
    }

    /// <summary>
    /// 0 and 1 are plain off and on. Values 2 to 4 describe how the tray runs and sit beside the
    /// TrayRunMode option.
    /// </summary>
    public enum EventLogState
    {
        Disabled = 0,
        Enabled = 1,
        TrayAuto = 2,
        TrayAtLogon = 3,
        TrayDisabled = 4
    }
}
