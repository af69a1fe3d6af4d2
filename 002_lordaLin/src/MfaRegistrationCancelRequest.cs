/// <summary>
/// Command 7 request with only a user id, which is null by default.
/// </summary>
public class MfaRegistrationCancelRequest
{
    public int Command { get; set; } = 7;
    public string UserId { get; set; }
}
