namespace GalteNia.Core.Common;

/// <summary>Railway-oriented result: either a value or a human-readable error. Avoids exceptions for expected failures.</summary>
public readonly struct Result<T>
{
    public bool IsSuccess { get; }
    public T? Value { get; }
    public string? Error { get; }
    public bool IsFailure => !IsSuccess;

    private Result(bool ok, T? value, string? error) { IsSuccess = ok; Value = value; Error = error; }

    public static Result<T> Ok(T value) => new(true, value, null);
    public static Result<T> Fail(string error) => new(false, default, error);

    /// <summary>
    /// Exactly one callback runs. A default(Result&lt;T&gt;) counts as a failure whose Error is
    /// null, and that null reaches onFailure.
    /// </summary>
    public TOut Match<TOut>(Func<T, TOut> onSuccess, Func<string, TOut> onFailure)
        => IsSuccess ? onSuccess(Value!) : onFailure(Error!);
}
