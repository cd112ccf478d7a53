/*
 * Flags the recurring SignalR connection timer loop: a single-trace bundle of exactly nine calls
 * rooted at TimerQueueTimer::CallCallback, in which some method has a class name starting with the
 * HttpConnectionManager ExecuteTimerLoop prefix and the name MoveNext.
 */
using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.V2.Filters
{
    public class SignalRConnectionTimerLoop : ICorrelationBundleFilter
    {
        public bool Filter(DetailsBundle bundle)
        {
            if (bundle.Traces.Count() == 1
                && bundle.PrimaryTrace != null
                && bundle.PrimaryTrace.Calls.Count == 9)
            {
                var rootMethod = bundle.PrimaryTrace.FindMethodInfo(bundle.PrimaryTrace.EntryPoint.FunctionId);

                if (rootMethod != null && rootMethod.FullName == "System.Threading.TimerQueueTimer::CallCallback")
                {
                    // Methods is scanned rather than the call tree, so the method only has to
                    // appear somewhere in the trace; the prefix match accepts any trailing text in
                    // the class name.
                    if (bundle.PrimaryTrace.Methods.Any(m => m.ClassName.StartsWith("Microsoft.AspNetCore.Http.Connections.Internal.HttpConnectionManager+<ExecuteTimerLoop>") && m.MethodName == "MoveNext"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
