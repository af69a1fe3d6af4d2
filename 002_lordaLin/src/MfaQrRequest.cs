/// <summary>
/// Command 4 request with a user id and an Issuer that has a non-empty default.
/// </summary>
public class MfaQrRequest
{
    public int Command { get; set; } = 4;
    public string UserId { get; set; } = "";
    public string Issuer { get; set; } = "GalleLin";
}
