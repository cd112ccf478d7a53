/*
 * Round-trips a trace bundle through its binary form and through the compressed package format.
 * CreateBundle builds a primary HTTP trace with one method call with nested arguments, a query, an
 * external call, an exception and a thread call, plus one thread trace, so every record kind is
 * written. The tests compare bytes after a second write, so any field lost on parse changes the
 * output. They also check that damaged input gives null or an empty list rather than partial
 * bundles.
 */
using Mindscape.Elrolix.Agent.Model.Binary;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;
using Xunit;

namespace Elrolix.Tests.Model;

public class BundleBytesTests
{
    private static TagCollection Tags(string tag)
    {
        var tags = new TagCollection();
        tags.Add(tag);
        return tags;
    }

    private static DetailsBundle CreateBundle()
    {
        var primary = new HttpTraceDetails(1, 7, 3, "key")
        {
            Timestamp = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc),
            Frequency = 10_000_000L,
            LanguageType = LanguageType.DotNetCore,
            RuntimeDetails = new DotNetCoreRuntimeDetails { RuntimeVersion = new Version(8, 0, 1) },
            Url = "http://host/a", Verb = "GET", StatusCode = 200, InTransaction = true, Tags = Tags("web")
        };
        // OwnerThreadId 7 is read back after parsing in the first test.
        var thread = new TraceDetails(1, 8, 4, "key") { ThreadingStyle = ThreadingStyle.TaskRun, OwnerThreadId = 7 };

        primary.Add(new ProfiledMethodInfo { FunctionId = 10, ClassName = "Shop.Controller", MethodName = "Get", Source = MethodCallSource.User });
        // Used as a value inside another variable, so nesting is written and read.
        var nested = new VariableInfo { Name = "Path", Type = VariableType.String, Values = { "/a" } };
        // Arguments mix a nested variable, null and several primitive types, so each value kind is
        // encoded.
        var root = new ProfiledMethodCall
        {
            FunctionId = 10, InstanceId = 5, Timestamp = 100, Duration = 50, Source = MethodCallSource.User, Tags = Tags("entry"),
            Arguments = [
                new VariableInfo { Name = "id", Type = VariableType.DotNet_Int32, Values = { 42 } },
                new VariableInfo { Name = "request", Type = VariableType.Object, Values = { nested, null, 3.5, (byte)1, true, 7L, 9UL } }
            ],
            ReturnValue = new VariableInfo { Name = "result", Type = VariableType.Null }
        };
        primary.Add(root);

        var query = new ProfiledQueryInfo { Provider = "Npgsql", Host = "db", Database = "shop", CommandText = "select 1" };
        primary.Add(query);
        // The query call refers to the query by the id read after Add, and to its parent by
        // root.Id, which the first test expects to be 1.
        primary.Add(new ProfiledQueryCall { QueryId = query.QueryId, ParentId = root.Id, Timestamp = 110, Duration = 5 });
        var external = new ProfiledExternalCallInfo { Url = "http://other/b", HttpVerb = "POST", StatusCode = 201 };
        primary.Add(external);
        primary.Add(new ProfiledExternalCall { CallId = external.CallId, ParentId = root.Id, Timestamp = 120, Duration = 6 });
        var exception = new ProfiledExceptionDetails { ClassName = "System.InvalidOperationException" };
        primary.Add(exception);
        primary.Add(new ProfiledExceptionCall { ExceptionId = exception.ExceptionId, InstanceId = 77, CorrelationId = "c1", ParentId = root.Id });
        // OwningThread points back at the primary trace; after parsing it must be that same object
        // again.
        primary.Add(new ProfiledThreadCall
        {
            ExecutionContextId = 3, CallbackId = 4, ThreadId = 8, ThreadingStyle = ThreadingStyle.TaskRun, ParentId = root.Id, OwningThread = primary
        });

        thread.Add(new ProfiledMethodInfo { FunctionId = 20, ClassName = "Shop.Worker", MethodName = "Run" });
        thread.Add(new ProfiledMethodCall { FunctionId = 20, Timestamp = 130, Duration = 10 });

        // The primary trace plus a list holding the thread trace.
        return new DetailsBundle(primary, [thread])
        {
            ProcessType = ProcessType.AspNetCore,
            Metadata = new Dictionary<string, string> { ["host"] = "web-1" }
        };
    }

    [Fact]
    public void BundleSurvivesToBytesAndParse()
    {
        var bytes = CreateBundle().ToBytes();

        var parsed = DetailsBundle.Parse(bytes);

        // Writing the parsed bundle again gives the same bytes, so every field written was read back.
        Assert.Equal(bytes, parsed.ToBytes());
        var primary = Assert.IsType<HttpTraceDetails>(parsed.PrimaryTrace);
        Assert.Equal("http://host/a", primary.Url);
        Assert.Equal("Shop.Controller::Get", primary.FindMethodInfo(10).FullName);
        Assert.Equal(new Version(8, 0, 1), primary.RuntimeDetails.RuntimeVersion);
        Assert.Equal(ProcessType.AspNetCore, parsed.ProcessType);
        Assert.Equal("web-1", parsed.Metadata["host"]);
        Assert.Equal(7, ((TraceDetails)Assert.Single(parsed.ThreadTraces)).OwnerThreadId);

        // Calls get ids 1 to 5 in the order they were added. The root has parent 0, and the four
        // calls after it have parent 1.
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, primary.Calls.Select(c => c.Id));
        Assert.Equal(new[] { 0, 1, 1, 1, 1 }, primary.Calls.Select(c => c.ParentId));
        Assert.Same(primary.Calls[0], primary.EntryPoint);
        // QueryId minus one indexes Queries, so query ids start at 1.
        Assert.Equal("select 1", primary.Queries[((ProfiledQueryCall)primary.Calls[1]).QueryId - 1].CommandText);
        Assert.Same(primary, ((ProfiledThreadCall)primary.Calls[4]).OwningThread);
        var request = primary.EntryPoint.Arguments[1];
        Assert.Equal("/a", ((VariableInfo)request.GetValue(0)).GetValue(0));
        // The order and exact types of the remaining values survive, including null.
        Assert.Equal(new object[] { null, 3.5, (byte)1, true, 7L, 9UL }, request.Values.Skip(1));
        Assert.True(primary.EntryPoint.Tags.Contains("entry"));
    }

    [Fact]
    public void CompressedPackageGivesTheSameBundles()
    {
        var bundle = CreateBundle();
        // A second bundle whose primary trace is the first bundle's thread trace.
        var threadBundle = new DetailsBundle(bundle.ThreadTraces[0]);

        // Both bundles go into one package and come back in the same order.
        var bundles = TraceCompressionHelpers.Decompress(TraceCompressionHelpers.Compress([bundle, threadBundle]));

        Assert.Equal(new[] { bundle.ToBytes(), threadBundle.ToBytes() }, bundles.Select(b => b.ToBytes()));
    }

    [Fact]
    public void MalformedDataIsRefused()
    {
        var bytes = CreateBundle().ToBytes();
        var package = TraceCompressionHelpers.Compress([CreateBundle()]);

        // Cloned so the later checks still use the unaltered package.
        var wrongMagic = (byte[])package.Clone();
        wrongMagic[0] = (byte)'X';
        // A changed first byte, an extra byte or a missing last byte each make Decompress return
        // no bundles at all.
        Assert.Empty(TraceCompressionHelpers.Decompress(wrongMagic));
        Assert.Empty(TraceCompressionHelpers.Decompress([.. package, 0]));
        Assert.Empty(TraceCompressionHelpers.Decompress(package[..^1]));

        // A bundle cut short or followed by an extra byte parses to null.
        Assert.Null(DetailsBundle.Parse(bytes[..^1]));
        Assert.Null(DetailsBundle.Parse([.. bytes, 0]));
        // Keeps the first nine bytes and replaces the rest with forty generated bytes; Parse
        // returns null instead of throwing.
        Assert.Null(DetailsBundle.Parse([.. bytes[..9], .. new byte[40].Select((_, i) => (byte)(i * 37 + 200))]));
    }
}
