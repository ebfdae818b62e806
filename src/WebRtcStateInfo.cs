/*
 * Groups connection, ICE connection and signalling state strings into one immutable value.
 */
namespace PomocZdalna.Nauczyciel;

public sealed record WebRtcStateInfo(
    string ConnectionState,
    string IceConnectionState,
    string SignalingState);
