namespace brivolin.Optimizer.Application;

/// <summary>
/// Outcome of one API call. Fail keeps the status and the raw response body as Message;
/// Unavailable (Status 0) means the server could not be reached. Message is never null.
/// </summary>
public sealed class ApiResult<T>
{
    public bool Succeeded { get; private init; }
    public T? Value { get; private init; }
    public int Status { get; private init; }
    public string Message { get; private init; } = string.Empty;

    public static ApiResult<T> Ok(T? value) => new() { Succeeded = true, Value = value, Status = 200 };

    public static ApiResult<T> Fail(int status, string? message) => new() { Status = status, Message = message ?? string.Empty };

    public static ApiResult<T> Unavailable(string message) => new() { Status = 0, Message = message ?? string.Empty };
}
