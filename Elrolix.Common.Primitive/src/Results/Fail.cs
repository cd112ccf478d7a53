/*
 * Failure results. Fail carries a list of error messages, and Fail<T> adds a payload that can only
 * be read back by implicit conversion to T. Because a null list is replaced with an empty one,
 * Errors is never null after construction.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elrolix.Common.Primitive.Results;

public class Fail : Result
{
    public static Fail Instance { get; } = new Fail();

    public List<string> Errors { get; }

    protected Fail(List<string> errors = null)
    {
        Errors = errors ?? new();
    }

    public bool HasErrors => Errors != null && Errors.Any();

    public static Fail New(List<string> errors = null) => new Fail(errors);
}

public class Fail<T> : Fail, Result<T> 
{
    public static new Fail<T> Instance { get; } = new Fail<T>(default);

    private T Data { get; }

    private Fail(T data, List<string> errors = null) : base(errors)
    {
        Data = data;
    }

    public static implicit operator T(Fail<T> s) => s.Data;

    public static implicit operator Fail<T>(T data) => new Fail<T>(data);

    public static Fail<T> New(List<string> errors = null) => new Fail<T>(default, errors);
    public static Fail<T> New(params string[] errors) => new Fail<T>(default, errors.ToList());
    /// <summary>
    /// Passes the other Fail's list itself, so both results share it; a null fail gives an empty
    /// list.
    /// </summary>
    public static Fail<T> New(Fail fail) => new Fail<T>(default, fail?.Errors);
}
