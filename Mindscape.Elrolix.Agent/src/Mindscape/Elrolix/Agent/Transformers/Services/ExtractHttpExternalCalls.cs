/*
 * Converts a profiled HTTP request/response call into an external-call record. Transform finds the
 * latest creator call whose returned instance id matches the request's, and reads the URL from
 * that call. It then adds a call-info record and a timed entry to the trace and removes the
 * original call.
 */
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.Base;
using System.Linq;

namespace Mindscape.Elrolix.Agent.Transformers.Services
{
    public class ExtractHttpExternalCalls : HttpExternalCallBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return !((ProfiledCall)method.Call).Removed && method.MethodInfo.ClassName == HttpRequestClassName && method.MethodInfo.MethodName == HttpRequestResponseMethodName;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            // Calls with instance id 0 are skipped and stay in the trace unchanged.
            if (method.Call.InstanceId == 0 ) return;

            var creator = context.GetByClassName(HttpRequestCreatorClassName);

            if (creator == null) return;

            // Takes the last creator call that is not removed, started no later than this call,
            // and returns an Int32 or Int64 equal to the instance id. For example, an Int32 return
            // of 5 is widened to long and matches instance id 5.
            var requestCreator = creator.LastOrDefault(c => c.MethodInfo.MethodName == HttpRequestCreatorMethodName && !((ProfiledCall)c.Call).Removed && c.Call.ReturnValue != null && ((ProfiledCall)c.Call).Timestamp <= ((ProfiledCall)method.Call).Timestamp &&
                (
                    (c.Call.ReturnValue.Type == VariableType.DotNet_Int32 && c.Call.ReturnValue.Values.OfType<int>().First() == (long)method.Call.InstanceId)
                    || (c.Call.ReturnValue.Type == VariableType.DotNet_Int64 && c.Call.ReturnValue.Values.OfType<long>().First() == (long)method.Call.InstanceId)
                ));

            if (requestCreator == null) return;

            // The URL is the first VariableInfo nested in the creator's first argument, and its
            // first value is turned into text.
            var url = (VariableInfo) requestCreator.Call.Arguments.First().Values.OfType<VariableInfo>().First();

            var call = new ProfiledExternalCallInfo
            {
                Url = url.Values.First().ToString(),
            };

            context.Trace.Add(call);

            // The entry copies the original call's parent, start time and duration, so it takes
            // that call's place in the tree.
            var entry = new ProfiledExternalCall
            {
                CallId = call.CallId,
                ParentId = ((ProfiledCall)method.Call).ParentId,
                Timestamp = ((ProfiledCall)method.Call).Timestamp,
                Duration = ((ProfiledCall)method.Call).Duration
            };
            
            context.Trace.Add(entry);
            context.Trace.Remove((ProfiledCall)method.Call);
        }
    }
}
