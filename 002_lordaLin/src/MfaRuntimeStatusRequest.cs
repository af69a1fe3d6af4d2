/// <summary>
/// Request whose only content is command number 6.
/// </summary>
public class MfaRuntimeStatusRequest
{
    public int Command { get; set; } = 6;
}
