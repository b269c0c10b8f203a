// Stand-in for the Robotico.Result package: the members that src/ and its callers use.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result;

/// <summary>
/// Outcome of an operation: success, or an error with a code and a message.
/// </summary>
public class Result
{
    private readonly IError? _error;

    private protected Result(IError? error)
    {
        _error = error;
    }

    public static Result Success() => new(null);

    public static Result Error(IError error) => new(error);

    public static Result<T> Success<T>(T value) => new(value, null);

    public static Result<T> Error<T>(IError error) => new(default, error);

    public bool IsSuccess() => _error is null;

    public bool IsError([NotNullWhen(true)] out IError? error)
    {
        error = _error;
        return error is not null;
    }
}

/// <summary>
/// Outcome of an operation that yields a value on success.
/// </summary>
public sealed class Result<T> : Result
{
    private readonly T? _value;

    internal Result(T? value, IError? error)
        : base(error)
    {
        _value = value;
    }

    public bool IsSuccess([MaybeNullWhen(false)] out T value, [NotNullWhen(false)] out IError? error)
    {
        value = _value!;
        return !IsError(out error);
    }
}
