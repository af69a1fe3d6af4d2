/// <summary>
/// Command 3 request with a user id, a code and a ForceDelete flag; the strings default to null.
/// </summary>
public class MfaDeleteRequest
{
    public int Command { get; set; } = 3;
    public string UserId { get; set; }
    public string Code { get; set; }
    public bool ForceDelete { get; set; }
}
