/*
 * Result with a success flag, a URI string and an ErrorCode that starts as TOTP_INVALID_COMMNAD.
 */
using lordaLin.Ipc;

public class MfaQrResponse
{
    public bool Success { get; set; }
    public string OtpAuthUri { get; set; } = "";
    public ErrorCode ErrorCode { get; set; } = ErrorCode.TOTP_INVALID_COMMNAD;
}
