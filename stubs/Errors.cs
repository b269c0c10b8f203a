// Stand-in for the Robotico.Result package: its error types.
namespace Robotico.Result.Errors;

public interface IError
{
    string Code { get; }

    string Message { get; }
}

public sealed record Error(string Message, string Code) : IError;
