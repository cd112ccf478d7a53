/*
 * Flags the SignalR hub ping timer: a single-trace bundle of exactly fifteen calls rooted at
 * TimerQueueTimer::CallCallback whose Methods include HubConnectionContext with the method name
 * TryWritePingSlowAsync:[AsyncStateMachine].
 */
using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.V2.Filters
{
    public class SignalRPingTimerFilter : ICorrelationBundleFilter
    {
        public bool Filter(DetailsBundle bundle)
        {
            if (bundle.Traces.Count() == 1
                && bundle.PrimaryTrace != null
                && bundle.PrimaryTrace.Calls.Count == 15)
            {
                var rootMethod = bundle.PrimaryTrace.FindMethodInfo(bundle.PrimaryTrace.EntryPoint.FunctionId);

                if (rootMethod != null && rootMethod.FullName == "System.Threading.TimerQueueTimer::CallCallback")
                {
                    // Both class and method names must match exactly, and the method may appear
                    // anywhere in the trace's method list.
                    if (bundle.PrimaryTrace.Methods.Any(m => m.ClassName == "Microsoft.AspNetCore.SignalR.HubConnectionContext" && m.MethodName == "TryWritePingSlowAsync:[AsyncStateMachine]"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
