/*
 * Byte-sized HTTP method codes, sequential from Get = 0, with None = 255.
 */
namespace Mindscape.Elrolix.Agent.Model;

public enum KestrelHttpMethod : byte
{
    Get,
    Put,
    Delete,
    Post,
    Head,
    Trace,
    Patch,
    Connect,
    Options,
    Custom,
    None = byte.MaxValue
}
