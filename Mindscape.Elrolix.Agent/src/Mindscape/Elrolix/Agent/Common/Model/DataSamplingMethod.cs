/*
 * Sampling kinds: None, Simple (count-based) or Thumbprint (interval-based).
 */
namespace Mindscape.Elrolix.Agent.Common.Model;

public enum DataSamplingMethod
{
    None,
    Simple,
    Thumbprint
}
