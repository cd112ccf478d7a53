using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Ruby
{
	/// <summary>
	/// Renames the generic Ruby tracer entry frame to a scope name that shows what kind of process
	/// ran.
	/// </summary>
	public class ReplaceEntrypointFrame : ITraceTransformer
	{
		internal const string TracerEntrypointFrameName = "Ruby_APM_profiler_trace";
		internal const string RailsSegment = "::Rails::";
		internal const string RailsRequestScopeMethodName = "Rails Request Scope";
		internal const string RubyExecutionScopeMethodName = "Ruby Execution Scope";

		public bool Handles(MethodPair method)
		{
			// The match is on the end of the full name, so any class prefix before the frame name
			// is accepted.
			return method.MethodInfo.FullName.EndsWith(TracerEntrypointFrameName);
		}

		public void Transform(MethodPair method, ITransformerContext context)
		{
            // The generic Ruby_APM_profiler_trace entrypoint frame is a common entrypoint for many
            // different types of processes. Start to separate these out into different handlers
            // based on the frames we can see within the process to better identify it.
            if (method.MethodInfo.FullName.Contains(RailsSegment))
            {
                method.MethodInfo.MethodName = RailsRequestScopeMethodName;
            }
            else
            {
                method.MethodInfo.MethodName = RubyExecutionScopeMethodName;
            }
			// The class name is cleared so only the synthetic scope name is shown, and the call is
			// marked synthetic.
			method.MethodInfo.ClassName = string.Empty;
			method.Call.Source = MethodCallSource.Synthetic;
		}
    }
}
