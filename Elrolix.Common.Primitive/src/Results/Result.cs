namespace Elrolix.Common.Primitive.Results;

/// <summary>
/// Outcome of an operation: a Success or a Fail. An interface, since the generic forms already
/// derive from their non-generic class.
/// </summary>
public interface Result
{
}

/// <summary>
/// Outcome carrying a value of type T.
/// </summary>
public interface Result<T> : Result
{
}
