// Stand-in for Mindscape.Elrolix4Net (the vendor's client library, not on NuGet): the marker
// attribute that tells the profiler to leave a class or method unprofiled. Its name and namespace
// are what the profiler matches, so both stay as the code names them.
namespace Mindscape.Elrolix4Net.Attributes;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Constructor)]
public sealed class DoNotProfileAttribute : Attribute
{
}
