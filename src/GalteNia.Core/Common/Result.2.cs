namespace GalteNia.Core.Common;

/// <summary>
/// Non-exception result type: surfacing recoverable conditions (device locked, USB mode <c>MTP</c> not switched,
/// cancelled scan, container encrypted) as values keeps UI-path exception cost off the happy path.
/// </summary>
/// <remarks>
/// Exceptions are reserved for programming errors, never for expected device states.
/// </remarks>
public readonly struct Result
{
    /// <summary>
    /// For a default(Result), IsSuccess is false and Error is null.
    /// </summary>
    public bool IsSuccess { get; }
    public string? Error { get; }
    public bool IsFailure => !IsSuccess;

    /// <summary>
    /// Nothing checks that a failure carries an error text; the only check is in Fail's signature.
    /// </summary>
    private Result(bool ok, string? error)
    {
        IsSuccess = ok;
        Error = error;
    }

    public static Result Ok() => new(true, null);
    public static Result Fail(string error) => new(false, error);

    public static Result<T> Ok<T>(T value) => Result<T>.Ok(value);
    public static Result<T> Fail<T>(string error) => Result<T>.Fail(error);
}

/// <summary>
/// default(Result&lt;T&gt;) is a failure with a null Error, so Match would call onFailure with
/// null.
/// </summary>
public readonly struct Result<T>
{
    public bool IsSuccess { get; }
    public T? Value { get; }
    public string? Error { get; }
    public bool IsFailure => !IsSuccess;

    private Result(bool ok, T? value, string? error)
    {
        IsSuccess = ok;
        Value = value;
        Error = error;
    }

    public static Result<T> Ok(T value) => new(true, value, null);
    /// <summary>
    /// On failure, Value is default(T), which is null or zero, and must not be read.
    /// </summary>
    public static Result<T> Fail(string error) => new(false, default, error);

    public TOut Match<TOut>(Func<T, TOut> onSuccess, Func<string, TOut> onFailure)
        => IsSuccess ? onSuccess(Value!) : onFailure(Error!);
}
