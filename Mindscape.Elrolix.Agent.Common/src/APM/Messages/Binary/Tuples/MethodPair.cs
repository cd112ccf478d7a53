namespace Mindscape.Elrolix.APM.Messages.Binary.Tuples;

/// <summary>
/// A method call together with the metadata of the method it calls.
/// </summary>
public class MethodPair
{
    public ProfiledMethodCall Call { get; set; }

    public ProfiledMethodInfo MethodInfo { get; set; }
}
