/*
 * Dispatches on the traced call's class. Client and identifier setters copy their single argument
 * value into trace fields. A SetExceptionDetails call instead walks its child calls, building one
 * delivery point per Build call found at any depth, and stamps them with the value returned by a
 * GenerateCorrelationId child. CollectExceptions recurses through Build children, and a
 * FormatTypeName child sets the class name only on the delivery point of the Build call that
 * directly contains it. Delivery points reach the shared processing context only when a
 * correlation id was found and at least one Build qualified.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation
{
    /// <summary>
    /// Copies context id, application version and user id from Elrolix4Net setter calls onto the
    /// trace, and links reported exceptions to this trace through the correlation id.
    /// </summary>
    public class CorrelateElrolix4NetCalls : Elrolix4NetCallBase, ITraceTransformer
    {
        public void Transform(MethodPair method, ITransformerContext context)
        {
            // The class name constants come from the base class. Calls on any other class fall
            // through the switch with no effect.
            switch (method.MethodInfo.ClassName)
            {
                case Elrolix4NetClientClassName:
                    {
                        // A setter counts only with exactly one argument holding exactly one
                        // value. A null argument list makes the comparison false, so the trace
                        // field keeps its previous value.
                        if (method.MethodInfo.MethodName == "set_ContextId" &&
                            method.Call.Arguments?.Count == 1 && method.Call.Arguments[0].Values.Count == 1)
                        {
                            context.Trace.ContextId = method.Call.Arguments[0].Values[0].ToString();
                        }

                        if (method.MethodInfo.MethodName == "set_ApplicationVersion" &&
                            method.Call.Arguments?.Count == 1 && method.Call.Arguments[0].Values.Count == 1)
                        {
                            context.Trace.Version = method.Call.Arguments[0].Values[0].ToString();
                        }
                        break;
                    }
                case Elrolix4NetIdentifierClassName:
                    {
                        if (method.MethodInfo.MethodName == "set_Identifier" &&
                            method.Call.Arguments?.Count == 1 && method.Call.Arguments[0].Values.Count == 1)
                        {
                            context.Trace.UserId = method.Call.Arguments[0].Values[0].ToString();
                        }
                        break;
                    }
                case Elrolix4NetBuilderClassName:
                    {
                        if (method.MethodInfo.MethodName == "SetExceptionDetails")
                        {
                            // Only direct children of SetExceptionDetails are scanned here. Deeper
                            // Build calls are reached through the recursion in CollectExceptions.
                            var methodCalls = context.GetByParentId(((ProfiledCall) method.Call).Id);

                            if(methodCalls is null)
                            {
                                break;
                            }

                            // If several GenerateCorrelationId children return a value, the last
                            // one wins.
                            string correlationId = null;
                            var collected = new List<ExceptionDeliveryPoint>();

                            foreach (var methodCall in methodCalls)
                            {
                                if (methodCall.MethodInfo.MethodName == "Build")
                                {
                                    CollectExceptions(methodCall, collected, context);
                                    // Skips the correlation id check for Build calls.
                                    continue;
                                }

                                if (methodCall.MethodInfo.MethodName == "GenerateCorrelationId" &&
                                    methodCall.Call.ReturnValue is not null && methodCall.Call.ReturnValue.Values.Count == 1)
                                {
                                    correlationId = methodCall.Call.ReturnValue.Values[0].ToString();
                                }
                            }

                            // Example: two qualifying Build children and a GenerateCorrelationId
                            // returning "abc" add two delivery points, both with correlation id
                            // "abc". With no id or nothing collected, nothing is added.
                            if (correlationId is not null && collected.Count > 0)
                            {
                                collected.ForEach(ex =>
                                {
                                    ex.CorrelationId = correlationId;
                                    context.ProcessingContext.ExceptionDeliveryPoints.Add(ex);
                                });
                            }
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Adds a delivery point for this Build call, keyed by its argument's pointer id. It then
        /// recurses into its Build children, so the list fills depth first with outer builds before
        /// nested ones.
        /// </summary>
        private void CollectExceptions(MethodPair buildMethod, List<ExceptionDeliveryPoint> collected, ITransformerContext context)
        {
            // A Build call without exactly one single-valued argument adds nothing, and its
            // children are not visited either.
            if (buildMethod.Call.Arguments?.Count != 1 || buildMethod.Call.Arguments[0].Values.Count != 1)
                return;

            var exceptionId = buildMethod.Call.Arguments[0].Values[0].ToPointerId();

            var edp = new ExceptionDeliveryPoint()
            {
                ExceptionInstanceId = exceptionId,
                Trace = context.Trace
            };

            // The point is added before its children are visited, which keeps the outer build
            // ahead of the nested ones in the list.
            collected.Add(edp);

            var methodCalls = context.GetByParentId(((ProfiledCall)buildMethod.Call).Id);

            if(methodCalls is null)
            {
                return;
            }

            foreach (var methodCall in methodCalls)
            {
                switch (methodCall.MethodInfo.MethodName)
                {
                    case "Build":
                        {
                            CollectExceptions(methodCall, collected, context);
                            continue;
                        }
                    case "FormatTypeName":
                    {
                        if (methodCall.Call.ReturnValue is not null && methodCall.Call.ReturnValue.Values.Count == 1)
                        {
                            // If several FormatTypeName children return values, the last one sets
                            // the class name.
                            edp.ClassName = methodCall.Call.ReturnValue.Values[0].ToString();
                        }
                        break;
                    }
                }
            }
        }
    }
}
