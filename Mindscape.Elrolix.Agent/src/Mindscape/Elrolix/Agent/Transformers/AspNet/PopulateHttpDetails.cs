/*
 * Fills in the URL and HTTP verb of an HTTP trace by scanning every profiled frame once the
 * ASP.NET pipeline entry call is seen. The URL and verb come from named fields of the worker
 * request object that CreateWorkerRequest returns. When no URL is found there, the single argument
 * of a GetRawUrlHelper call supplies it. Both URL paths drop the query string, and the scan stops
 * as soon as both values have been found.
 */
using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNet
{
    public class PopulateHttpDetails : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == "System.Web.Hosting.PipelineRuntime" && method.MethodInfo.MethodName == "ProcessRequestNotification";
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            // Only the trace's own entry-point call triggers the scan, so nested pipeline
            // notifications don't repeat it.
            if (method.Call != context.Trace.EntryPoint)
                return;
            if (!(context.Trace is HttpTraceDetails httpDetails))
                return;
            var foundUrl = false;
            var foundVerb = false;

            var allFrames = context.GetAllReadOnly();

            foreach (var mp in allFrames)
            {
                if (mp.MethodInfo.ClassName == "System.Web.Hosting.IIS7WorkerRequest" && mp.MethodInfo.MethodName == "CreateWorkerRequest" && mp.Call.ReturnValue != null)
                {
                    var rawUrl = mp.Call.ReturnValue.Values.OfType<VariableInfo>()
                        .FirstOrDefault(v => v.Name == "RawUrl");

                    if (rawUrl != null && rawUrl.Values.Count > 0)
                    {
                        try
                        {
                            httpDetails.Url = new Uri(rawUrl.Values[0].ToString()).GetLeftPart(UriPartial.Path);
                        }
                        catch (UriFormatException)
                        {
                            httpDetails.Url = rawUrl.Values[0].ToString().Split('?')[0];
                        }
                        
                        foundUrl = true;
                    }

                    var verb = mp.Call.ReturnValue.Values.OfType<VariableInfo>()
                        .FirstOrDefault(v => v.Name == "Verb");

                    if (verb != null && verb.Values.Count > 0)
                    {
                        httpDetails.Verb = verb.Values[0].ToString();
                        foundVerb = true;
                    }
                }

                if (mp.MethodInfo.ClassName == "System.Web.HttpWorkerRequest" && mp.MethodInfo.MethodName == "GetRawUrlHelper" && 
                    mp.Call.Arguments != null && mp.Call.Arguments.Count == 1 && mp.Call.Arguments[0].Values.Count == 1
                    && string.IsNullOrEmpty(httpDetails.Url))
                {
                    var url = mp.Call.Arguments[0].Values[0].ToString();
                    try
                    {
                        httpDetails.Url = new Uri(url).GetLeftPart(UriPartial.Path);
                    }
                    catch (UriFormatException)
                    {
                        httpDetails.Url = url.Split('?')[0];
                    }
                    
                    foundUrl = true;
                }

                // foundVerb is set only by the CreateWorkerRequest branch, so when no verb is
                // found the loop walks every frame.
                if (foundUrl && foundVerb)
                    break;
            }
        }
    }
}
