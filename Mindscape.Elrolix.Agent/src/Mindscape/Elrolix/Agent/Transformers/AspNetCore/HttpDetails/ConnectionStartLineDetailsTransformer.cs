/*
 * Fills in the path and HTTP verb of an HTTP trace from a recorded call to the connection
 * start-line method on Kestrel's HTTP/1 or HTTP/2 connection class. Handles matches the method
 * name plus one of those two class names, and UpdateDetails reads two named arguments from the
 * call: the path bytes are decoded as UTF-8 and the verb is taken as an enum value and
 * upper-cased.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using System.Linq;
using System.Text;
using Mindscape.Elrolix.Agent.Model;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;

public class ConnectionStartLineDetailsTransformer : IHttpDetailsTransformer
{
    public bool Handles(ProfiledMethodInfo methodInfo)
    {
        return IsHttpConnectionStartLine(methodInfo);
    }

    public void UpdateDetails(HttpTraceDetails details, MethodPair method)
    {
        var call = method.Call;
        // With no arguments there is nothing to read, and a null list would make SingleOrDefault
        // throw below.
        if (call.Arguments == null || call.Arguments.Count == 0)
        {
            return;
        }

        UpdatePath(details, call);
        UpdateMethod(details, call);
    }

    private void UpdatePath(HttpTraceDetails details, ProfiledMethodCall call)
    {
        // SingleOrDefault returns null when no argument has this name, but it throws if two
        // arguments share the name.
        var received = call.Arguments.SingleOrDefault(x => x.Name == WellKnownHttpRelatedNames.HttpPathArgumentName);
        if (received != null)
        {
            details.Path = Encoding.UTF8.GetString(received.Values.AsByteArray());
        }
    }

    private void UpdateMethod(HttpTraceDetails details, ProfiledMethodCall call)
    {
        var received = call.Arguments.SingleOrDefault(x => x.Name == WellKnownHttpRelatedNames.HttpMethodArgumentName);
        // A missing method argument, or one with no values, leaves any verb already set on the
        // details unchanged.
        if (received == null || received.ValueCount <= 0) return;

        var verb = (KestrelHttpMethod)received.GetValue(0);
        // A numeric value with no matching enum member is ignored, so a raw number never ends up
        // as the verb text.
        if (!System.Enum.IsDefined(typeof(KestrelHttpMethod), verb)) return;

        // The verb is the enum member's name, upper-cased with invariant culture rules.
        details.Verb = verb.ToString().ToUpperInvariant();
    }

    private bool IsHttpConnectionStartLine(ProfiledMethodInfo methodInfo)
    {
        return methodInfo.MethodName == (WellKnownHttpRelatedNames.HttpConnectionStartLineMethodName)
               && (methodInfo.ClassName == WellKnownHttpRelatedNames.KestrelHttp1ConnectionClassName
                   || methodInfo.ClassName == WellKnownHttpRelatedNames.KestrelHttp2ConnectionClassName);
    }
}
