/// <summary>
/// Command 13 request with a PrepareUninstall flag that is false by default.
/// </summary>
public class LicenseAgentUnregisterRequest
{
    public int Command { get; set; } = 13;

    public bool PrepareUninstall { get; set; }
}
