namespace Pelveza.Kernel;

/// <summary>The name of a protected act, such as "Location.Create".</summary>
public readonly record struct OperationName(string Value)
{
    public override string ToString() => Value;
}

/// <summary>The optimistic-concurrency version of a stored record; a new record starts at <see cref="Initial"/>.</summary>
public readonly record struct VersionToken(long Value)
{
    public static VersionToken Initial => new(0);
    public VersionToken Next() => new(Value + 1);
}

/// <summary>A domain refusal: a stable dotted code and a human message.</summary>
public sealed record Error(string Code, string Message);

/// <summary>The outcome of a domain rule: success, or failure with its <see cref="Error"/>.</summary>
public class Result
{
    protected Result(bool isSuccess, Error? error)
    {
        IsSuccess = isSuccess;
        Error = error!;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public Error Error { get; }

    public static Result Success() => new(true, null);
    public static Result Failure(Error error) => new(false, error);
    public static Result<T> Success<T>(T value) => new(value, true, null);
    public static Result<T> Failure<T>(Error error) => new(default!, false, error);
}

/// <summary>A <see cref="Result"/> that carries a value when it succeeds.</summary>
public sealed class Result<T> : Result
{
    internal Result(T value, bool isSuccess, Error? error) : base(isSuccess, error) => Value = value;

    public T Value { get; }
}

public interface IClock
{
    DateTimeOffset UtcNow { get; }
}

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
