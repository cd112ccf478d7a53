/*
 * Dispatches profiled calls to a set of per-detail transformers, each of which fills some fields
 * of the primary HTTP trace, and then asks an IUriBuilder to refresh the URL. Handles accepts a
 * call when any transformer in the array accepts it. Transform then runs UpdateDetails on every
 * accepting transformer in array order, so a later transformer can overwrite a field set by an
 * earlier one. The URL builder runs after every handled call, so the URL is rebuilt as more
 * details accumulate. Only the default constructor enables the name prefilter.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.UriBuilders;
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Elrolix.Agent.Transformers.AspNetCore.HttpDetails;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore;

public class PopulateAspNetCoreHttpDetails : AspNetCoreBase, ITraceTransformer
{
    /// <summary>
    /// Ordinal set of method names checked before any transformer is asked. A call whose method
    /// name is missing from this set is rejected even if one of the transformers would accept it,
    /// so a transformer added to the default list also needs its method names added here.
    /// </summary>
    private static readonly HashSet<string> KnownHttpDetailMethods = new(StringComparer.Ordinal)
    {
        WellKnownHttpRelatedNames.HttpFeatureGetPathMethodName,
        WellKnownHttpRelatedNames.HttpFeatureGetMethodMethodName,
        WellKnownHttpRelatedNames.HttpFeatureGetSchemeMethodName,
        WellKnownHttpRelatedNames.HttpFeatureSetSchemeMethodName,
        WellKnownHttpRelatedNames.HttpFeatureGetStatusCodeMethodName,

        WellKnownHttpRelatedNames.SetScheme_MethodName,
        WellKnownHttpRelatedNames.GetScheme_MethodName,

        WellKnownHttpRelatedNames.HttpConnectionStartLineMethodName,

        WellKnownHttpRelatedNames.IISHttpContextGetOriginalPathMethodName,

        WellKnownHttpRelatedNames.SetErrorResponseHeadersMethodName,

        WellKnownHttpRelatedNames.AspNetCoreHostStringFromUriComponentMethodName,
        WellKnownHttpRelatedNames.KestrelIsHostHeaderValidMethodName,
        WellKnownHttpRelatedNames.HttpSys_GetKnowHeaderHelper_MethodName,

        WellKnownHttpRelatedNames.KestrelGetPathMethodName,
        WellKnownHttpRelatedNames.KestrelGetMethodMethodName,
        WellKnownHttpRelatedNames.KestrelSetMethodMethodName
    };

    private readonly IUriBuilder _uriBuilder;
    private readonly IHttpDetailsTransformer[] _httpDetailTransformers;
    private readonly bool _useKnownMethodPrefilter;

    /// <summary>
    /// Default wiring: six built-in transformers plus the name prefilter. Their order sets which
    /// one wins when two write the same field.
    /// </summary>
    public PopulateAspNetCoreHttpDetails(IUriBuilder uriBuilder)
        : this(
            uriBuilder,
            new IHttpDetailsTransformer[]
            {
                new HttpPathTransformer(),
                new HttpMethodTransformer(),
                new HttpSchemeTransformer(),
                new HttpHostTransformer(),
                new HttpStatusCodeTransformer(),
                new ConnectionStartLineDetailsTransformer()
            },
            useKnownMethodPrefilter: true)
    {
    }

    /// <summary>
    /// Caller-supplied transformers run without the prefilter, so their own Handles methods alone
    /// decide which calls match.
    /// </summary>
    public PopulateAspNetCoreHttpDetails(IUriBuilder uriBuilder, IHttpDetailsTransformer[] httpDetailTransformers)
        : this(uriBuilder, httpDetailTransformers, useKnownMethodPrefilter: false)
    {
    }

    private PopulateAspNetCoreHttpDetails(
        IUriBuilder uriBuilder,
        IHttpDetailsTransformer[] httpDetailTransformers,
        bool useKnownMethodPrefilter)
    {
        _uriBuilder = uriBuilder;
        _httpDetailTransformers = httpDetailTransformers;
        _useKnownMethodPrefilter = useKnownMethodPrefilter;
    }

    public bool Handles(MethodPair method)
    {
        // The HashSet lookup is a cheap rejection that avoids asking every transformer about
        // unrelated methods.
        if (_useKnownMethodPrefilter && !KnownHttpDetailMethods.Contains(method.MethodInfo.MethodName))
        {
            return false;
        }

        foreach (var transformer in _httpDetailTransformers)
        {
            if (transformer.Handles(method.MethodInfo))
            {
                return true;
            }
        }

        return false;
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        // Nothing is changed, including the URL, unless the bundle's primary trace is HTTP trace
        // details.
        if (context.ProcessingContext.Bundle.PrimaryTrace is not HttpTraceDetails httpDetails)
        {
            return;
        }

        foreach (var detailsTransformer in _httpDetailTransformers)
        {
            // Handles is checked again for each transformer, because more than one of them can
            // apply to the same call.
            if (detailsTransformer.Handles(method.MethodInfo))
            {
                detailsTransformer.UpdateDetails(httpDetails, method);
            }
        }

        // Runs even when no transformer matched this call, which can happen under the
        // non-prefiltered constructor.
        TryBuildUrl(httpDetails);
    }

    private void TryBuildUrl(HttpTraceDetails httpDetails)
    {
        _uriBuilder.TryUpdateUrl(httpDetails);
    }
}
