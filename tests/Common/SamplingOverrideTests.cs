/*
 * Checks how a sampling override decides whether a trace bundle matches it, and which sampling
 * settings it reads from its JSON data. Type 0 matches on an HTTP trace's URL. Type 1 matches on a
 * trace name taken from the entry-point method. Both read OverrideData, and assigning new data
 * changes later results.
 */
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.Common;

public class SamplingOverrideTests
{
    /// <summary>
    /// Builds a bundle whose primary trace is an HTTP trace carrying only a URL.
    /// </summary>
    private static DetailsBundle Http(string url) => new(new HttpTraceDetails(1, 1, 1, "key") { Url = url });

    /// <summary>
    /// Registers method id 7 and one call to it, so that call becomes the entry point. Passing an
    /// HTTP trace gives the same entry point on a trace that has a URL.
    /// </summary>
    private static DetailsBundle Named(string className, string methodName, TraceDetails trace = null)
    {
        trace ??= new TraceDetails(1, 1, 1, "key");
        trace.Add(new ProfiledMethodInfo { FunctionId = 7, ClassName = className, MethodName = methodName });
        trace.Add(new ProfiledMethodCall { FunctionId = 7 });
        return new DetailsBundle(trace);
    }

    [Fact]
    public void UrlOverrideMatchesItsUrlOnlyAndRereadsChangedData()
    {
        var samplingOverride = new SamplingOverride
        {
            Type = 0,
            OverrideData = """{"Url":"/Orders","SampleAmount":5,"SampleBucketSize":60,"SampleOption":"Minutes"}"""
        };

        // The URL match ignores case but needs the whole URL, so "/orders/1" does not match
        // "/Orders".
        Assert.True(samplingOverride.IsMatching(Http("/orders")));
        Assert.False(samplingOverride.IsMatching(Http("/orders/1")));
        Assert.False(samplingOverride.IsMatching(Named("Shop.Orders", "Place")));
        Assert.Equal(5, samplingOverride.GetSamplingSetting<int>(SamplingSettingName.SampleAmount));
        // The JSON field SampleBucketSize is read under the SampleIntervalAmount setting name.
        Assert.Equal(60, samplingOverride.GetSamplingSetting<int>(SamplingSettingName.SampleIntervalAmount));
        // "Minutes" selects the thumbprint method; "Traces" later selects the simple one.
        Assert.Equal(DataSamplingMethod.Thumbprint, samplingOverride.SamplingMethod);

        samplingOverride.OverrideData = """{"Url":"/orders/1","SampleOption":"Traces"}""";
        Assert.True(samplingOverride.IsMatching(Http("/orders/1")));
        Assert.Equal(DataSamplingMethod.Simple, samplingOverride.SamplingMethod);
    }

    [Fact]
    public void TraceNameOverrideMatchesTheEntryPointOfTracesWithoutUrl()
    {
        var samplingOverride = new SamplingOverride { Type = 1, OverrideData = """{"TraceName":"shop.orders.PLACE"}""" };

        Assert.True(samplingOverride.IsMatching(Named("Shop.Orders", "Place")));
        Assert.False(samplingOverride.IsMatching(Named("Shop.Orders", "Cancel")));
        // The same method inside a trace that carries a URL does not match a trace-name override.
        Assert.False(samplingOverride.IsMatching(Named("Shop.Orders", "Place", new HttpTraceDetails(1, 1, 1, "key") { Url = "/orders" })));

        var empty = new SamplingOverride { Type = 1, OverrideData = """{"TraceName":"Empty trace"}""" };
        // A trace with no calls at all matches the name "Empty trace".
        Assert.True(empty.IsMatching(new DetailsBundle(new TraceDetails(1, 1, 1, "key"))));
        // Data that is not JSON matches nothing and yields null for the setting asked.
        Assert.False(new SamplingOverride { Type = 1, OverrideData = "not json" }.IsMatching(Named("Shop.Orders", "Place")));
        Assert.Null(new SamplingOverride { Type = 1, OverrideData = "not json" }.GetSamplingSetting<int>(SamplingSettingName.SampleAmount));
    }
}
