/*
 * Call-tree node of an external call, tied to its info by CallId.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary;

public class ProfiledExternalCall : ProfiledCall
{
    public int CallId { get; init; }
}
