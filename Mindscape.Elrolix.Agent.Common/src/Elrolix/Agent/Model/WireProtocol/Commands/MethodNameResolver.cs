namespace Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// Looks up the class and method name of a function id of a process; false when unknown.
/// </summary>
public delegate bool MethodNameResolver(int processId, int functionId, out string className, out string methodName);
