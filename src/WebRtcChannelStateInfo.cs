/*
 * Immutable pair of a channel name and its state text, compared by value.
 */
namespace PomocZdalna.Nauczyciel;

public sealed record WebRtcChannelStateInfo(string Channel, string State);
