using System.Diagnostics.CodeAnalysis;

namespace CallControl.Utilities;

/// <summary>
/// The outcome of an operation that returns nothing: success, or the error that stopped it.
/// </summary>
public readonly struct Result<TError>
{
    private Result(bool isSuccess, TError? error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }

    [MemberNotNullWhen(true, nameof(Error))]
    public bool IsFailure => !IsSuccess;

    public TError? Error { get; }

    public static Result<TError> Success() => new(true, default);

    public static Result<TError> Failure(TError error) => new(false, error);
}

/// <summary>
/// The outcome of an operation: its value, or the error that stopped it.
/// </summary>
public readonly struct Result<TValue, TError>
{
    private Result(bool isSuccess, TValue? value, TError? error)
    {
        IsSuccess = isSuccess;
        Value = value;
        Error = error;
    }

    [MemberNotNullWhen(true, nameof(Value))]
    public bool IsSuccess { get; }

    [MemberNotNullWhen(true, nameof(Error))]
    public bool IsFailure => !IsSuccess;

    public TValue? Value { get; }

    public TError? Error { get; }

    public static Result<TValue, TError> Success(TValue value) => new(true, value, default);

    public static Result<TValue, TError> Failure(TError error) => new(false, default, error);

    public static implicit operator Result<TValue, TError>(TValue value) => Success(value);

    public static implicit operator Result<TValue, TError>(TError error) => Failure(error);
}
