/*
 * Two threading styles a traced thread can have, stored as 0 and 1.
 */
namespace Mindscape.Elrolix.APM.Messages.Binary;

public enum TraceThreadType
{
    Synchronous = 0,
    Asynchronous = 1
}
