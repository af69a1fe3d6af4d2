/// <summary>
/// Request whose only content is command number 12.
/// </summary>
public class LicenseDeleteUsersRequest
{
    public int Command { get; set; } = 12;
}
