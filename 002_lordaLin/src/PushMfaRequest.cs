/// <summary>
/// Command 8 request with a user id and an attempt id, both empty by default.
/// </summary>
public class PushMfaRequest
{
    public int Command { get; set; } = 8;
    public string UserId { get; set; } = "";
    public string AttemptId { get; set; } = "";
}
