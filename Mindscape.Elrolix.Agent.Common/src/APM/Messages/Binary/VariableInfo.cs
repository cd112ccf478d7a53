namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// A captured argument or return value: its name, type and values.
/// </summary>
public class VariableInfo
{
    public string Name { get; init; }

    public string ClassName { get; set; }

    public VariableType Type { get; set; }

    public List<object> Values { get; init; } = new();

    public int ValueCount => Values.Count;

    public object GetValue(int index) => Values[index];

    public void Clear() => Values.Clear();
}
