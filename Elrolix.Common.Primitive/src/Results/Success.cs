/*
 * Success results. Success marks plain success through a shared Instance, and Success<T> wraps
 * data, converting implicitly to and from T.
 */
namespace Elrolix.Common.Primitive.Results;

public class Success : Result
{
    public static Success Instance { get; } = new();

    protected Success()
    {
    }
}

public class Success<T> : Success, Result<T>
{
    public T Data { get; }

    private Success(T data)
    {
        Data = data;
    }

    public static implicit operator T(Success<T> s) => s.Data;

    public static implicit operator Success<T>(T data) => new Success<T>(data);

    public static Success<TK> New<TK>(TK data) => new Success<TK>(data);
}
