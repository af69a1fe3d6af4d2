/// <summary>
/// Command 2 request with a user id and a code, both null by default.
/// </summary>
public class MfaVerifyRequest
{
    public int Command { get; set; } = 2;
    public string UserId { get; set; }
    public string Code { get; set; }
}
