/*
 * Immutable pair of a channel name and message text, compared by value.
 */
namespace PomocZdalna.Nauczyciel;

public sealed record WebRtcMessageInfo(string Channel, string Message);
