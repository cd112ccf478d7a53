/*
 * Turns OWIN's StartProcessingRequest call into a synthetic "OWIN Request Scope" frame. If the
 * call is not already the entry point and has a parent, it takes over the parent's timestamp and
 * duration. The parent is then removed and the call becomes the entry point. In every case a new
 * method info is added and the call is relabelled to point at it.
 */
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Owin
{
	public class ReplaceSystemFrames : ITraceTransformer
	{
		public bool Handles(MethodPair method)
		{
			return method.MethodInfo.ClassName == "Microsoft.Owin.Host.HttpListener.OwinHttpListener" &&
				method.MethodInfo.MethodName == "StartProcessingRequest";
		}

		public void Transform(MethodPair method, ITransformerContext context)
		{
			// A ParentId of 0 is treated as having no parent, so such a call is only relabelled.
			if (context.Trace.EntryPoint != method.Call && method.Call.ParentId != 0)
			{
				var parent = context.GetById(method.Call.ParentId);
				if (parent != null)
				{
					// The timing is copied before the parent is removed, so the new root spans the
					// same time as the frame it replaces.
					method.Call.Timestamp = parent.Call.Timestamp;
					method.Call.Duration = parent.Call.Duration;

					context.Trace.Remove(parent.Call);
					context.Trace.SetEntryPoint(method.Call.Id, true);
				}
			}

			var newInfo = new ProfiledMethodInfo
			{
				ClassName = string.Empty,
				MethodName = "OWIN Request Scope"
			};
			context.Trace.Add(newInfo);
			// The call is relabelled through its FunctionId. The original method info is not
			// removed here.
			method.Call.FunctionId = newInfo.FunctionId;
			method.Call.Source = MethodCallSource.Synthetic;
		}
	}
}
