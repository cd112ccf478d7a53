using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation
{
    public class DeterminePrimaryRequestThread : ITraceTransformer
    {
        /// <summary>
        /// Each key is "ClassName::MethodName". The IIS entry has ":[AsyncStateMachine]" in its
        /// method part, so it matches only when MethodName itself ends with that suffix. The
        /// default string comparer is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> KnownWebRequestEntryPointMethods = new HashSet<string>()
        {
            // Kestrel/Asp.Net Core
            "Microsoft.AspNetCore.Server.Kestrel.Internal.Http.Connection::Microsoft.AspNetCore.Server.Kestrel.Internal.Http.IConnectionControl.ResetTimeout",
			"Microsoft.AspNetCore.Server.Kestrel.Core.Internal.FrameConnection::ResetTimeout",
            "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Infrastructure.TimeoutControl::ResetTimeout",  // Kestrel as of ASP.NET Core 2.1
            "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.HttpConnection::ResetTimeout",                // Kestrel as of ASP.NET Core 3.x


            // Asp.Net Framework
            "System.Web.Hosting.PipelineRuntime::InitializeRequestContext",

            // Asp.Net Core
            "Microsoft.AspNetCore.Hosting.Internal.HostingApplication::ProcessRequestAsync",

            // IIS
            "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::HandleRequest:[AsyncStateMachine]",

            // Asp.Net Core
            "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.HttpConnection::ProcessRequestsAsync",

            // Owin
            "Microsoft.Owin.Host.HttpListener.OwinHttpListener::StartProcessingRequest"
        };



        /// <summary>
        /// Marks a thread as the primary request thread when it holds a request entry point. A call
        /// matches either by function id 100 or by its class and method name being in the known
        /// set.
        /// </summary>
        public bool Handles(MethodPair method)
        {
            // A null method or MethodInfo gives false. Function id 100 is accepted whatever the
            // names are.
            return
                method?.MethodInfo is not null &&
                (
                    method.Call.FunctionId == 100 ||
                    KnownWebRequestEntryPointMethods.Contains(method.MethodInfo.ClassName + "::" + method.MethodInfo.MethodName)
                );
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            // Only sets the flag to true; nothing here clears it.
            context.Trace.IsPrimaryThread = true;
        }
    }
}
