/*
 * Relabels the request's entry-point pipeline call as a synthetic "ASP.NET Request Scope" method
 * and strips every other ProcessRequestNotification call from the trace, leaving one request
 * frame.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Transformers.AspNet
{
    public class ReplaceSystemFrames : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == "System.Web.Hosting.PipelineRuntime" && method.MethodInfo.MethodName == "ProcessRequestNotification";
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            // Calls that aren't the entry point do nothing here; the entry call's pass removes
            // them.
            if (context.Trace.EntryPoint != method.Call)
                return;

            var newFrame = new ProfiledMethodInfo 
            { 
                ClassName = string.Empty, 
                MethodName = "ASP.NET Request Scope" 
            };
            context.Trace.Add(newFrame);

            // Repointing FunctionId renames the call in place, and the id is read only after the
            // new method has been added to the trace.
            method.Call.FunctionId = newFrame.FunctionId;

            var allMethods = context.GetAllReadOnly();
            for (var i = 0; i < allMethods.Count; i++)
            {
                var frame = allMethods[i];
                // The frame != method check keeps the relabelled entry call from being removed.
                if (frame != method && frame.MethodInfo.ClassName == "System.Web.Hosting.PipelineRuntime" && frame.MethodInfo.MethodName == "ProcessRequestNotification")
                {
                    context.Trace.Remove(frame.Call);
                }
            }
    
        }
    }
}
