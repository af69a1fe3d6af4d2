/// <summary>
/// Request with command number 10, an email and a license key.
/// </summary>
public class LicenseActivateRequest
{
    public int Command { get; set; } = 10;
    public string Email { get; set; } = "";
    public string LicenseKey { get; set; } = "";
}
