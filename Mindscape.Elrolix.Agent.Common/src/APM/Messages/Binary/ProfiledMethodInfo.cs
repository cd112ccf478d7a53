namespace Mindscape.Elrolix.APM.Messages.Binary;

public class ProfiledMethodInfo
{
    private int _functionId;

    /// <summary>
    /// The profiler's id of the method; a method info added to a trace without one gets a new id.
    /// </summary>
    public int FunctionId { get => _functionId; init => _functionId = value; }

    public string ClassName { get; set; }

    public string MethodName { get; set; }

    public string FullName => ClassName + "::" + MethodName;

    public MethodCallSource? Source { get; init; }

    internal void SetFunctionId(int functionId) => _functionId = functionId;
}
