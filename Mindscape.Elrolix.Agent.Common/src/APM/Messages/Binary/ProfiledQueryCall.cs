/*
 * Call-tree node of a query, tied to its ProfiledQueryInfo by QueryId.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary;

public class ProfiledQueryCall : ProfiledCall
{
    public int QueryId { get; init; }
}
