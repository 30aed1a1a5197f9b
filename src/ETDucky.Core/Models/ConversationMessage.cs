namespace ETDucky.Core.Models;

/// <summary>One turn of a chat conversation, carried into the next prompt.</summary>
public class ConversationMessage
{
    public string Text { get; set; } = string.Empty;
    public bool IsUser { get; set; }
    public DateTime Timestamp { get; set; }
}
