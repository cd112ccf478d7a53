/*
 * Copies the value passed to OwinResponse.set_StatusCode into the status code of the bundle's
 * primary HTTP trace. Calls that do not have exactly one single-valued argument are skipped. Each
 * transformed setter call overwrites the value left by an earlier one.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Owin
{
	public class PopulateHttpStatusCode : ITraceTransformer
	{
		public bool Handles(MethodPair method)
		{
			return method.MethodInfo.ClassName == "Microsoft.Owin.OwinResponse" &&
				method.MethodInfo.MethodName == "set_StatusCode";
		}

		public void Transform(MethodPair method, ITransformerContext context)
		{
			if (method.Call.Arguments == null || method.Call.Arguments.Count != 1 || method.Call.Arguments[0].Values.Count != 1)
			{
				return;
			}

			if (!(context.ProcessingContext.Bundle.PrimaryTrace is HttpTraceDetails httpTrace))
			{
				return;
			}

			// The cast unboxes the value, so the recorded value must be a boxed int.
			httpTrace.StatusCode = (int)method.Call.Arguments[0].Values[0];
		}
	}
}
