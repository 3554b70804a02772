/*
 * A typed text message; progress and the data payload default to null when omitted.
 */
namespace Bootstrapper.Models;

public record SseMessage(string Type, string Message, int? Progress = null, object? Data = null);
