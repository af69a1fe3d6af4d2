/*
 * Response holding a lordaLin.Ipc ErrorCode and a separate integer server error code.
 */
using lordaLin.Ipc;

public class LicenseActivateResponse
{
    public ErrorCode ErrorCode { get; set; }
    public int ServerErrorCode { get; set; }
}
