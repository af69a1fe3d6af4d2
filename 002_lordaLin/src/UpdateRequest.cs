/// <summary>
/// Request whose only content is command number 20.
/// </summary>
public class UpdateRequest
{
    public int Command { get; set; } = 20;
}
