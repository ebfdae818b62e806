namespace PomocZdalna.Nauczyciel;

public sealed record WebRtcStateInfo(string ConnectionState, string IceConnectionState, string SignalingState);
