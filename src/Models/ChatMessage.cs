namespace WeldeVex.Models;

/// <summary>
/// One message of a chat, as shown and as written to the history on disk.
/// </summary>
public class ChatMessage
{
    public string Author { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>Round-trip ("o") timestamp.</summary>
    public string Ts { get; set; } = "";
    /// <summary>Time of day as shown, "HH:mm".</summary>
    public string Time { get; set; } = "";
    public bool IsSelf { get; set; }
}
