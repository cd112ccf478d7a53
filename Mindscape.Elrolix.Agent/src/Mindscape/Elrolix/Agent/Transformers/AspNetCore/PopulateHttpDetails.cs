using System;
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore;

public class PopulateHttpDetails : AspNetCoreBase, ITraceTransformer
{
    /// <summary>
    /// Byte codes carried by the first argument of OnStartLine. Casting a code maps it to a name,
    /// so 3 becomes "POST" and 0xFF becomes "NONE"; a code with no member, such as 10, prints as
    /// "10".
    /// </summary>
    private enum KestrelHttpMethod : byte
    {
        Get = 0,
        Put = 1,
        Delete = 2,
        Post = 3,
        Head = 4,
        Trace = 5,
        Patch = 6,
        Connect = 7,
        Options = 8,
        Custom = 9,
        None = 0xFF
    }

    public bool Handles(MethodPair method)
    {
        return method != null && method.MethodInfo != null && method.MethodInfo.ClassName == AspNetCoreRuntimeEntryPointClassName;
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        // Reads context.Trace, whereas the other HTTP transformers write to the bundle's primary
        // trace.
        if (context.Trace is not HttpTraceDetails httpDetails)
        {
            return;
        }

        // Default used when no scanned call supplies a verb.
        httpDetails.Verb = "GET";

        string? scheme = "http";
        string? uri = null;

        // The order of this list decides the order in which URL fragments are prepended.
        var allMethods = context.GetAllReadOnly();
        for (var i = 0; i < allMethods.Count; i++)
        {
            var childMethod = allMethods[i];
            if (childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer1KestrelHttpNamespace)
                || childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace)
                || childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreKestrelInfrastructureNamespace))
            {
                if (childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace)
                    && childMethod.MethodInfo.MethodName == "OnOriginFormTarget")
                {
                    // Calls made directly by OnOriginFormTarget.
                    var childMethods = context.GetByParentId(childMethod.Call.Id);
                    // Calls that share OnOriginFormTarget's parent, with OnOriginFormTarget itself
                    // among them.
                    var parentMethods = context.GetByParentId(childMethod.Call.ParentId);

                    // These requirements relate to the structures outlined in ~v2.0.5+ of aspnet.  Trying to get around breakages when other methods have the same name, but return only 1 value.
                    if (parentMethods != null && parentMethods.Count >= 2 && parentMethods[1].Call != null
                                               && childMethods != null && childMethods.Count >= 1 &&
                                               childMethods[0].Call != null)
                    {
                        // The second sibling's first return value is followed by the first child's
                        // first return value. For example, "a" and "/b" give "a/b". This replaces,
                        // rather than prepends to, anything gathered so far.
                        uri = (string)parentMethods[1].Call.ReturnValue.Values[0] +
                              (string)childMethods[0].Call.ReturnValue.Values[0];
                    }
                }
                else if (childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace)
                    && childMethod.MethodInfo.MethodName == "OnAbsoluteFormTarget")
                {
                    // The first return value of the first call made by OnAbsoluteFormTarget
                    // replaces the URI gathered so far.
                    uri = (string)context
                        .GetByParentId(childMethod.Call.Id)[0]
                        .Call
                        .ReturnValue
                        .Values[0];
                }
                else if (childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer1KestrelHttpNamespace)
                    && childMethod.MethodInfo.MethodName == "get_HeaderConnection")
                {
                    // The Connection header value from the first argument is put in front of the
                    // URI gathered so far.
                    var argument = childMethod.Call.Arguments[0];
                    if (argument != null && argument.Values.Count > 0)
                    {
                        uri = ProcessUri(uri, (string)argument.Values[0]);
                    }
                }
                else if (childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace)
                    && childMethod.MethodInfo.MethodName == "get_HeaderHost")
                {
                    string? hostValue = null;

                    // The host comes from the first argument when the call has arguments.
                    // Otherwise it comes from a return value holding exactly one variable named
                    // hostText that has exactly one value.
                    if (childMethod.Call.Arguments is { Count: > 0 })
                    {
                        var argument = childMethod.Call.Arguments[0];
                        if (argument != null && argument.Values.Count > 0)
                        {
                            hostValue = argument.Values[0] as string;
                        }
                    }
                    else if (childMethod.Call.ReturnValue?.ValueCount == 1
                        && childMethod.Call.ReturnValue.GetValue(0) is VariableInfo hostTextVariable
                        && hostTextVariable.Name == "hostText"
                        && hostTextVariable.ValueCount == 1)
                    {
                        hostValue = hostTextVariable.GetValue(0) as string;
                    }

                    // A blank or non-string host adds nothing to the URI.
                    if (!string.IsNullOrWhiteSpace(hostValue))
                    {
                        uri = ProcessUri(uri, hostValue);
                    }
                }
                else if (childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreKestrelInfrastructureNamespace)
                    && childMethod.MethodInfo.MethodName == "ValidateHostHeader"
                    || childMethod.MethodInfo.MethodName == "IsHostHeaderValid")
                {
                    uri = ProcessUri(uri, (string)childMethod.Call.Arguments[0].Values[0]);
                }
                else if (childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer1KestrelHttpNamespace)
                    && childMethod.MethodInfo.MethodName == "InitializeHeaders"
                    && childMethod.Call.Arguments.Count == 2)
                {
                    // With exactly two arguments, the first gives the verb and the second is put
                    // in front of the URI.
                    httpDetails.Verb = childMethod.Call.Arguments[0].Values[0].ToString().ToUpperInvariant();
                    uri = ProcessUri(uri, childMethod.Call.Arguments[1].Values[0].ToString());
                }
                else if (childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace)
                    && childMethod.MethodInfo.MethodName == "OnStartLine"
                    && childMethod.Call.Arguments.Count == 2)
                {
                    // The first argument is unboxed as a byte and named through KestrelHttpMethod.
                    // For example, 4 gives "HEAD".
                    httpDetails.Verb = ((KestrelHttpMethod)(byte)childMethod.Call.Arguments[0].Values[0]).ToString().ToUpperInvariant();
                    var path = childMethod.Call.Arguments[1].Values.AsByteArray();
                    // The path arrives as bytes and is decoded as ASCII before being put in front
                    // of the URI.
                    uri = ProcessUri(uri, System.Text.Encoding.ASCII.GetString(path));
                }
                else if (childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace)
                    && childMethod.MethodInfo.MethodName == "set_Scheme")
                {
                    if (childMethod.Call.Arguments[0].Values.Count > 0)
                    {
                        // Without a value, the scheme stays at http or at whatever an earlier
                        // set_Scheme call set.
                        scheme = (string)childMethod.Call.Arguments[0].Values[0];
                    }
                }
                else if (childMethod.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace)
                    && childMethod.MethodInfo.MethodName == "Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.get_Method")
                {
                    // The verb is taken verbatim from the getter's return value, with no
                    // upper-casing.
                    httpDetails.Verb = (string)childMethod.Call.ReturnValue.Values[0];
                }
            }
        }

        if (!string.IsNullOrEmpty(uri))
        {
            try
            {
                httpDetails.Url = new Uri($"{scheme}://{uri}").GetLeftPart(UriPartial.Path);
                httpDetails.UrlWasBuiltFromHttpDetails = true;
            }
            catch (UriFormatException)
            {
                // URL text that cannot be parsed turns into a TraceMissingInfoException that names
                // both parts.
                throw new Agent.Trace.PostProcess.TraceMissingInfoException($"Unable to build a valid URL from {scheme} and {uri}");
            }
        }
    }


    /// <summary>
    /// Puts new data in front of the existing URI with no separator. For example, "/api" followed
    /// by "localhost:5000" gives "localhost:5000/api", and an empty or null existing URI gives the
    /// new data unchanged.
    /// </summary>
    private string ProcessUri(string existingUri, string newData)
    {
        string uri;
        if (string.IsNullOrEmpty(existingUri))
        {
            uri = newData;
        }
        else
        {
            uri = newData + existingUri;
        }
        return uri;
    }
}
