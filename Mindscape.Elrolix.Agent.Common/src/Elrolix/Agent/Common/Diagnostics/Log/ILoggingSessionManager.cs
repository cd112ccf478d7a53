/*
 * Manages diagnostic logging sessions. It creates them with an output logger, lists them, and
 * finds one by id or index, which may return null. It also packages, deletes and asynchronously
 * uploads them.
 */
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log;

namespace Elrolix.Agent.Common.Diagnostics.Log;

public interface ILoggingSessionManager
{
    ILoggingSession CreateNewSession(IOutputLogger informationOutputLogger);
    
    IList<SessionDetail> ListSessions();
    
    SessionDetail? GetSession(string sessionIdOrIndex);
    
    bool ConvertSessionToPackage(SessionDetail session);
    
    void DeleteSession(SessionDetail session);
    
    Task UploadSession(SessionDetail session, CancellationToken token);
}
