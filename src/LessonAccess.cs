namespace PomocZdalna.Nauczyciel;

/// <summary>
/// Data structure containing the lesson code, session identifier and access token.
/// </summary>
internal sealed class LessonAccess
{
/// <summary>
/// Unique access string code identifying the lesson.
/// </summary>
    public string Code { get; }
    /// <summary>
    /// Set together with Code and Token by the constructor and never changed afterwards.
    /// </summary>
    public string SessionId { get; }
    public string Token { get; }
    /// <summary>
    /// Konstruktor klasy <c>LessonAccess</c>.
    /// </summary>
    public LessonAccess(string code, string sessionId, string token)
    {
        // All three values are stored as given, with no null or format checks. Every property is
        // get-only, so an instance never changes after construction.
        Code = code;
        SessionId = sessionId;
        Token = token;
    }
}

/// <summary>
/// Data model representing a lesson message entry.
/// </summary>
internal sealed record LessonMessage(long Id, string Text, DateTime TimeUtc)
{
/// <summary>
/// Formatted display string presenting HH:mm alongside the message text.
/// </summary>
    public string Display => $"{TimeUtc.ToLocalTime():HH:mm}   {Text}";
}

/// <summary>
/// Data model describing a lesson material file.
/// </summary>
internal sealed record LessonFile(string Id, string Name, long Size, string Sha256, bool Downloaded, long Sequence)
{
/// <summary>
/// Display summary showing the file size and download state.
/// </summary>
    public string Display => $"{Name}  ({Size / 1_000_000.0:F2} MB)   {(Downloaded ? "Pobrano" : "Do pobrania")}";
}
