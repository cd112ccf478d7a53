/*
 * How trace data is sampled: not at all, simply, or by thumbprint.
 */
namespace Mindscape.Elrolix.Agent.Common.Model;

public enum DataSamplingMethod
{
    None,
    Simple,
    Thumbprint
}
