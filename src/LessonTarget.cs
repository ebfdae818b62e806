/*
 * Pairs a display name with the SignalClient it belongs to.
 */
namespace PomocZdalna.Nauczyciel;

internal sealed record LessonTarget(string Name, SignalClient Client);
