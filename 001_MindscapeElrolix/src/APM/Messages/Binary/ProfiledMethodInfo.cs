namespace Mindscape.Elrolix.APM.Messages.Binary;

public class ProfiledMethodInfo
{
    public int FunctionId { get; init; }

    public string ClassName { get; set; }

    public string MethodName { get; set; }

    public string FullName => ClassName + "::" + MethodName;

    public MethodCallSource? Source { get; init; }
}
