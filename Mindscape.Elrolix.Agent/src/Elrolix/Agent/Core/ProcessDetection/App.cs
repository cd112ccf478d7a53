/*
 * Holds descriptive data about one detected application: id, name, runtime version text, framework
 * kind, and profiling and web flags.
 */
namespace Elrolix.Agent.Core.ProcessDetection;

public class App
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DotNetVersion { get; set; } = string.Empty;
    public string FrameworkType { get; set; } = "Unknown";
    public bool IsProfiled { get; set; }
    public bool IsWeb { get; set; }
}
