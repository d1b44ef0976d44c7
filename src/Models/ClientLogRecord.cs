/*
 * One client log entry, with level defaulting to "info" and optional context carried as a JSON
 * string.
 */
namespace FlowIn.Models;

public class ClientLogRecord
{
    public string Level { get; set; } = "info";
    public string Event { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTime LoggedAtUtc { get; set; }
    public string? ContextJson { get; set; }
}
