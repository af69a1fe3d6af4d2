/// <summary>
/// Command 5 request with a user id that is empty by default.
/// </summary>
public class LoginMfaUserRequest
{
    public int Command { get; set; } = 5;
    public string UserId { get; set; } = "";
}
