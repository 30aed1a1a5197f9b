using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace EtwMonitor.Desktop.Services;

/// <summary>
/// Manages persistent chat history storage to disk
/// </summary>
public class ChatHistoryService
{
    private readonly ILogger<ChatHistoryService> _logger;
    private readonly string _chatHistoryPath;
    /// <summary>
    /// Replaced wholesale by LoadHistoryAsync, so no caller may keep a reference to it.
    /// GetChatHistory hands out copies for that reason.
    /// </summary>
    private List<ChatHistoryMessage> _chatHistory;
    /// <summary>
    /// Set by every mutation. Cleared only by a successful load or by SaveHistoryAsync. While
    /// false, SaveHistoryAsync and AutoSaveAsync write nothing.
    /// </summary>
    private bool _isDirty;

    public ChatHistoryService(ILogger<ChatHistoryService> logger)
    {
        _logger = logger;
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ETWMonitor"
        );

        if (!Directory.Exists(appDataPath))
        {
            // Created up front so SaveHistoryAsync can write the file without creating the folder
            // first.
            Directory.CreateDirectory(appDataPath);
        }

        _chatHistoryPath = Path.Combine(appDataPath, "chat_history.json");
        _chatHistory = new List<ChatHistoryMessage>();
    }

    /// <summary>
    /// Get current chat history
    /// </summary>
    public List<ChatHistoryMessage> GetChatHistory()
    {
        // A copy, so callers can enumerate or change it while messages are added here.
        return new List<ChatHistoryMessage>(_chatHistory);
    }

    /// <summary>
    /// Add a message to chat history
    /// </summary>
    public void AddMessage(ChatHistoryMessage message)
    {
        _chatHistory.Add(message);
        _isDirty = true;
        _logger.LogDebug($"Added {message.Role} message to chat history. Total messages: {_chatHistory.Count}");
    }

    /// <summary>
    /// Clear all chat history
    /// </summary>
    public void ClearHistory()
    {
        _chatHistory.Clear();
        _isDirty = true;
        _logger.LogInformation("Chat history cleared");
    }

    /// <summary>
    /// Get message count
    /// </summary>
    public int MessageCount => _chatHistory.Count;

    /// <summary>
    /// Load chat history from disk
    /// </summary>
    public async Task LoadHistoryAsync()
    {
        try
        {
            if (File.Exists(_chatHistoryPath))
            {
                var json = await File.ReadAllTextAsync(_chatHistoryPath);
                var messages = JsonSerializer.Deserialize<List<ChatHistoryMessage>>(json);
                
                // A file whose content is the JSON literal null deserializes to null. The
                // in-memory history then stays as it was.
                if (messages != null)
                {
                    _chatHistory = messages;
                    _isDirty = false; // Just loaded, no need to save
                    _logger.LogInformation($"Loaded {_chatHistory.Count} chat messages from disk");
                    return;
                }
            }
            else
            {
                _logger.LogDebug("No chat history file found, starting with empty history");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading chat history from disk");
            // A corrupt or unreadable file discards the in-memory history. _isDirty keeps its
            // previous value, so the empty list is written only if a change was already pending.
            _chatHistory = new List<ChatHistoryMessage>();
        }
    }

    /// <summary>
    /// Save chat history to disk (only if dirty)
    /// </summary>
    public async Task SaveHistoryAsync()
    {
        if (!_isDirty)
        {
            _logger.LogDebug("Chat history not dirty, skipping save");
            return;
        }

        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(_chatHistory, options);
            // Cleared before the write, so a message added while it is pending marks the history
            // dirty again.
            _isDirty = false;
            await File.WriteAllTextAsync(_chatHistoryPath, json);
            _logger.LogInformation($"Saved {_chatHistory.Count} chat messages to disk");
        }
        catch (Exception ex)
        {
            // Set again so the next AutoSaveAsync retries the write.
            _isDirty = true;
            _logger.LogError(ex, "Error saving chat history to disk");
        }
    }

    /// <summary>
    /// Auto-save on changes (call this after AddMessage, ClearHistory, etc.)
    /// </summary>
    public async Task AutoSaveAsync()
    {
        if (_isDirty)
        {
            await SaveHistoryAsync();
        }
    }
}

/// <summary>
/// Serializable chat message for history storage
/// </summary>
public class ChatHistoryMessage
{
    public string Role { get; set; } = "user";
    public string Text { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public int EventCount { get; set; }
    public bool IsError { get; set; }
}
