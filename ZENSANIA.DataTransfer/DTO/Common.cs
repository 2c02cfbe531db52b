/*
 * Result types for operations: a success flag, a short and a detailed message, and an optional
 * exception that is not serialized. Ok sets the flag, while Error and plain Result keep it false.
 * Result<T> adds a value. Error<T> derives from Ok<T>, so a conditional expression whose branches
 * are an Ok<T> and an Error<T> has a common type. A plain Error converts implicitly to Result<T>
 * by being wrapped in an Error<T>.
 */
using System.Text.Json.Serialization;

namespace ZENSANIA.DataTransfer.DTO.Common;

/// <summary>
/// Outcome of an operation: success flag, a one-line message and optional details.
/// </summary>
public class OperationResult
{
    /// <summary>
    /// False by default, so an Error built from a message alone is a failure.
    /// </summary>
    public bool Successful { get; set; }

    public string? ShortMessage { get; set; }

    public string? DetailedMessage { get; set; }

    [JsonIgnore]
    public Exception? Error { get; set; }

    protected void CopyFrom(OperationResult other)
    {
        Successful = other.Successful;
        ShortMessage = other.ShortMessage;
        DetailedMessage = other.DetailedMessage;
        Error = other.Error;
    }

    /// <summary>
    /// With includeStackTrace the details are the full exception text, including inner exceptions;
    /// otherwise they are only the innermost exception's message.
    /// </summary>
    protected void SetError(Exception exception, bool includeStackTrace)
    {
        Successful = false;
        ShortMessage = exception.Message;
        DetailedMessage = includeStackTrace ? exception.ToString() : exception.GetBaseException().Message;
        Error = exception;
    }
}

public class Result : OperationResult
{
    public Result()
    {
    }

    /// <summary>Wraps another result unchanged.</summary>
    public Result(OperationResult other)
    {
        CopyFrom(other);
    }
}

public class Ok : Result
{
    public Ok()
    {
        Successful = true;
    }

    public Ok(string shortMessage, string? detailedMessage = null) : this()
    {
        ShortMessage = shortMessage;
        DetailedMessage = detailedMessage;
    }
}

public class Error : Result
{
    public Error(string shortMessage)
    {
        ShortMessage = shortMessage;
    }

    public Error(Exception exception, bool includeStackTrace = true)
    {
        SetError(exception, includeStackTrace);
    }

    /// <summary>
    /// Keeps the copied messages but always marks the result as failed, even when the source
    /// succeeded.
    /// </summary>
    public Error(OperationResult other) : base(other)
    {
        Successful = false;
    }
}

public class Result<T> : Result
{
    public Result()
    {
    }

    /// <summary>A successful result holding the value.</summary>
    public Result(T value)
    {
        Successful = true;
        Value = value;
    }

    public T? Value { get; set; }

    /// <summary>
    /// Lets a method that returns Result&lt;T&gt; return an Error; the Value is left at its
    /// default.
    /// </summary>
    public static implicit operator Result<T>(Error error) => new Error<T>(error);
}

public class Ok<T> : Result<T>
{
    public Ok(T value) : base(value)
    {
    }

    /// <summary>For Error&lt;T&gt;, which derives from Ok&lt;T&gt; so that both share a type where C# infers one.</summary>
    protected Ok()
    {
    }
}

public class Error<T> : Ok<T>
{
    public Error(string shortMessage)
    {
        ShortMessage = shortMessage;
    }

    public Error(Exception exception, bool includeStackTrace = true)
    {
        SetError(exception, includeStackTrace);
    }

    public Error(OperationResult other)
    {
        CopyFrom(other);
        Successful = false;
    }
}
