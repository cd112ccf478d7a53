/*
 * Rebuilds the URL and HTTP verb of an OWIN HttpListener request from the profiled calls recorded
 * during it. Transform scans every method pair in the context once. The scheme comes from the
 * return value of OwinRequest.get_Scheme, the host from the HostString constructor, the path from
 * a PathString constructor whose parent is OwinRequest.get_Path, and the verb from get_Method.
 * When several calls match, the last one in scan order wins.
 */
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Owin
{
	public class PopulateHttpDetails : ITraceTransformer
	{
		public bool Handles(MethodPair method)
		{
			return method.MethodInfo.ClassName == "Microsoft.Owin.Host.HttpListener.OwinHttpListener" &&
				method.MethodInfo.MethodName == "StartProcessingRequest";
		}

		public void Transform(MethodPair method, ITransformerContext context)
		{
			// Only an HTTP trace has a Url and a Verb to fill. The current trace is used here, not
			// the bundle's primary trace.
			if (!(context.Trace is HttpTraceDetails httpTrace))
			{
				return;
			}

			string scheme = null;
			string host = null;
			string path = null;
			string verb = null;

			var methodsReadOnly = context.GetAllReadOnly();
			
			for (var i = 0; i < methodsReadOnly.Count; i++)
			{
				var currentMethodPair = methodsReadOnly[i];
				
				if (currentMethodPair.MethodInfo.ClassName == "Microsoft.Owin.OwinRequest" &&
					currentMethodPair.MethodInfo.MethodName == "get_Scheme" &&
					currentMethodPair.Call.ReturnValue != null &&
					currentMethodPair.Call.ReturnValue.Values.Count == 1)
				{
					scheme = currentMethodPair.Call.ReturnValue.Values[0].ToString();
					continue;
				}

				if (currentMethodPair.MethodInfo.ClassName == "Microsoft.Owin.PathString" &&
					currentMethodPair.MethodInfo.MethodName == ".ctor")
				{
					// Exactly one argument with exactly one value is required, so the
					// constructor's input is unambiguous.
					if (currentMethodPair.Call.Arguments?.Count == 1 &&
						currentMethodPair.Call.Arguments[0].Values.Count == 1)
					{
						// Check the parent of this `PathString` call is `OwinRequest#get_Path`, just in case another has snuck in somehow
						var parentMethodPair = context.GetById(currentMethodPair.Call.ParentId);
						if (parentMethodPair != null &&
						    parentMethodPair.MethodInfo.ClassName == "Microsoft.Owin.OwinRequest" &&
						    parentMethodPair.MethodInfo.MethodName == "get_Path" &&
						    currentMethodPair.Call.Arguments[0].Type == VariableType.String &&
						    !string.IsNullOrEmpty(currentMethodPair.Call.Arguments[0].Values[0].ToString()))
						{
							path = currentMethodPair.Call.Arguments[0].Values[0].ToString();
							// If any check above fails, control falls through to the later tests.
							// Their class names differ, so none of them can match.
							continue;
						}
					}
				}
				
				if (currentMethodPair.MethodInfo.ClassName == "Microsoft.Owin.HostString" &&
					currentMethodPair.MethodInfo.MethodName == ".ctor")
				{
					if (currentMethodPair.Call.Arguments?.Count == 1 &&
						currentMethodPair.Call.Arguments[0].Values.Count == 1)
					{
						// The host is taken without a type check, via ToString on the single
						// value.
						host = currentMethodPair.Call.Arguments[0].Values[0].ToString();
						continue;
					}
				}

				if (currentMethodPair.MethodInfo.ClassName == "Microsoft.Owin.OwinRequest" &&
					currentMethodPair.MethodInfo.MethodName == "get_Method" &&
					currentMethodPair.Call.ReturnValue != null &&
					currentMethodPair.Call.ReturnValue.Values.Count == 1)
				{
					verb = currentMethodPair.Call.ReturnValue.Values[0].ToString();
					continue;
				}
			}

			if (host != null && path != null && scheme != null)
			{
				httpTrace.Url = $"{scheme}://{host}{path}";
			}

			if (verb != null)
			{
				httpTrace.Verb = verb;
			}
		}
	}
}
