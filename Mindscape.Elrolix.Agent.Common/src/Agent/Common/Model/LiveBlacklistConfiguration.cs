/*
 * Pairs a ClassMethodName string with an Enabled flag; ProcessConfiguration keeps lists of these.
 */
namespace Mindscape.Elrolix.Agent.Common.Model;

public class LiveBlacklistConfiguration
{
  public string ClassMethodName { get; set; }
  public bool Enabled { get; set; }
}
