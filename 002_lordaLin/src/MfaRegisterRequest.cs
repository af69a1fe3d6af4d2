/// <summary>
/// Command 1 request with a user id and a code, both empty by default.
/// </summary>
public class MfaRegisterRequest
{
    public int Command { get; set; } = 1;
    public string UserId { get; set; } = "";
    public string Code { get; set; } = "";
}
