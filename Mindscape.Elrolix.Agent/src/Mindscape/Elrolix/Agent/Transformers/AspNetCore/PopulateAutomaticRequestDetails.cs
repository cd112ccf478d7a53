/*
 * Copies request details reported by marker calls into the primary HTTP trace. Handles accepts
 * only calls that AutomaticRequestIdentifier recognises as markers. Transform branches on the
 * method name: ReportRequestStarted supplies the URL and verb, ReportScopeStarted turns the trace
 * into a named background operation, and any other marker is read for a status code argument.
 */
using System;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore;

public sealed class PopulateAutomaticRequestDetails : ITraceTransformer
{
    public const string HttpMethodArgumentName = "httpMethod";
    public const string UrlArgumentName = "url";
    public const string StatusCodeArgumentName = "statusCode";
    public const string BackgroundNameArgumentName = "name";

    public bool Handles(MethodPair method)
    {
        return method?.MethodInfo != null &&
            AutomaticRequestIdentifier.IsMarkerMethod(method.MethodInfo.ClassName, method.MethodInfo.MethodName);
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        // The null-conditional chain means a null context, processing context or bundle is
        // silently skipped rather than throwing.
        if (context?.ProcessingContext?.Bundle?.PrimaryTrace is not HttpTraceDetails httpDetails)
        {
            return;
        }

        if (method.MethodInfo.MethodName == "ReportRequestStarted")
        {
            var url = GetArgumentValue(method, UrlArgumentName)?.ToString();
            var verb = GetArgumentValue(method, HttpMethodArgumentName)?.ToString();

            // An empty or missing argument keeps the value that is already on the trace, so a
            // partial report overwrites only what it carries.
            if (!string.IsNullOrEmpty(url))
            {
                httpDetails.Url = url;
            }

            if (!string.IsNullOrEmpty(verb))
            {
                httpDetails.Verb = verb;
            }

            return;
        }

        if (method.MethodInfo.MethodName == "ReportScopeStarted")
        {
            var scopeName = GetArgumentValue(method, BackgroundNameArgumentName)?.ToString();
            // A blank scope name leaves the trace unchanged.
            if (!string.IsNullOrWhiteSpace(scopeName))
            {
                httpDetails.Url = scopeName;
                httpDetails.WildcardedUrl = scopeName;
                // A background scope has no HTTP method, so the verb is cleared instead of being
                // left from earlier details.
                httpDetails.Verb = string.Empty;
                httpDetails.InTransaction = true;
                httpDetails.IsBackgroundOperation = true;
            }

            return;
        }

        // Reached for any marker other than the two start methods, and a marker without a status
        // code argument changes nothing.
        var statusCode = GetArgumentValue(method, StatusCodeArgumentName);
        if (statusCode == null)
        {
            return;
        }

        try
        {
            var code = Convert.ToInt32(statusCode);
            // Only 1 to 65535 is accepted. A boxed 404 or the string "404" sets 404, while 0, -1
            // or 70000 keep the existing code.
            if (code > 0 && code <= 65535)
            {
                httpDetails.StatusCode = code;
            }
        }
        catch (FormatException)
        {
            // Keep existing status code if the argument cannot be parsed.
        }
        catch (InvalidCastException)
        {
            // Keep existing status code if the argument cannot be parsed.
        }
        catch (OverflowException)
        {
            // Keep existing status code if the argument cannot be parsed.
        }
    }

    private static object? GetArgumentValue(MethodPair method, string argumentName)
    {
        // Returns the first value of the first argument that has this name and at least one value.
        // It returns null when the call, its argument list or a match is missing, and null
        // argument entries are skipped.
        return method.Call?.Arguments?
            .FirstOrDefault(argument => argument?.Name == argumentName && argument.Values.Count > 0)?
            .Values[0];
    }
}
