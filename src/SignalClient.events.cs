/*
 * Defines records for a server error and a session-end reason, plus an exception carrying an error
 * code and optional retry delay.
 */
using System;

namespace PomocZdalna.Nauczyciel;

public sealed record SignalServerError(string Code, string Message, int? RetryAfterSeconds);
public sealed record SessionEndedInfo(string Reason);

public sealed class SignalClientException : Exception
{
    public string ErrorCode { get; }
    public int? RetryAfterSeconds { get; }
    /// <summary>
    /// The message goes to the base exception; the retry delay stays null unless a caller supplies
    /// one.
    /// </summary>
    public SignalClientException(string errorCode, string message, int? retryAfterSeconds = null) : base(message)
    {
        ErrorCode = errorCode;
        RetryAfterSeconds = retryAfterSeconds;
    }
}
