using System;

namespace PomocZdalna.Nauczyciel;

public sealed record SessionEndedInfo(string Reason);

public sealed class SignalClientException : Exception
{
    public string ErrorCode { get; }
    public int? RetryAfterSeconds { get; }

    public SignalClientException(string errorCode, string message, int? retryAfterSeconds = null)
        : base(message)
    {
        ErrorCode = errorCode;
        RetryAfterSeconds = retryAfterSeconds;
    }
}
