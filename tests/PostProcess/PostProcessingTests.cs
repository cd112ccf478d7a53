/*
 * Tests post-processing of agent traces. Each test builds traces in memory from method calls, runs
 * them through one or more workers and checks what comes out. The single-trace tests go through
 * PostProcess, which runs one PostProcessingWorker pass over one bundle. The multi-thread tests
 * wire detection and correlation workers, or the V2 worker and its correlation manager, by hand
 * through shared queues. Each stage has to be run in order before the output queue is read. One
 * test calls LogicalFlowBuilder directly on a hand-built tree of ParsedFrame objects.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Elrolix.Agent.Core.Trace.PostProcess.ThreadCorrelation;
using Elrolix.Common.Primitive.DateProvider;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.PostProcess;

public class PostProcessingTests
{
    /// <summary>
    /// Adds one call to the trace. The method info is looked up by class and method name, so
    /// repeated calls to the same method share one info and one function id. When a matching info
    /// already exists, its Source is kept and the source argument only goes on the call itself. A
    /// null parent gives ParentId 0, which marks a root. A non-null return value becomes a variable
    /// named result. Every argument becomes a String-typed variable holding one value, whatever the
    /// value's own type.
    /// </summary>
    private static ProfiledMethodCall Call(TraceDetails trace, ProfiledCall? parent, string className, string methodName,
        long timestamp, long duration, MethodCallSource source = MethodCallSource.System, ulong instanceId = 0,
        object? returnValue = null, params (string Name, object Value)[] arguments)
    {
        var info = trace.Methods.FirstOrDefault(m => m.ClassName == className && m.MethodName == methodName);
        if (info == null)
        {
            info = new ProfiledMethodInfo { ClassName = className, MethodName = methodName, Source = source };
            trace.Add(info);
        }

        // FunctionId is read only after trace.Add(info) has run, so the call takes the id of the
        // info the trace now holds.
        var call = new ProfiledMethodCall
        {
            FunctionId = info.FunctionId, ParentId = parent?.Id ?? 0, Timestamp = timestamp, Duration = duration,
            Source = source, InstanceId = instanceId,
            ReturnValue = returnValue == null ? null : new VariableInfo { Name = "result", Values = { returnValue } },
            Arguments = arguments.Select(a => new VariableInfo { Name = a.Name, Type = VariableType.String, Values = { a.Value } }).ToList()
        };
        trace.Add(call);
        return call;
    }

    /// <summary>
    /// A bundle is pushed through one worker pass. ExecuteOnce has to run before Dequeue, or the
    /// output queue has nothing to return. Both queues hold ten bundles, which is plenty for the
    /// single bundle used here.
    /// </summary>
    private static DetailsBundle PostProcess(DetailsBundle bundle)
    {
        var input = new PostProcessingQueue(10);
        var output = new PostProcessingQueue(10);
        var worker = new PostProcessingWorker(input, output, new PostProcessingStateMediator(), NullLogger.Instance,
            new AgentConfiguration(), null);
        input.Enqueue(bundle);
        worker.ExecuteOnce();
        return output.Dequeue();
    }

    [Fact]
    public void DotNetCoreHttpTraceGetsItsRequestNameStatusAndSqlCall()
    {
        var trace = new HttpTraceDetails(10, 1, 1, "key")
        {
            LanguageType = LanguageType.DotNetCore,
            RuntimeDetails = new DotNetCoreRuntimeDetails { RuntimeVersion = new Version(8, 0) },
            Frequency = 1_000_000L
        };
        // The root call's duration of 5000 spans every child timestamp below, so all the getter
        // and SQL calls fall inside it.
        var root = Call(trace, null, "Shop.Controllers.OrdersController", "Create", 0, 5000, MethodCallSource.User);
        // The scheme, host and path getters, each with its return value, are combined into the
        // trace's Url. The method getter supplies Verb.
        Call(trace, root, "Microsoft.AspNetCore.Http.Features.HttpRequestFeature", "get_Scheme", 10, 1, returnValue: "https");
        Call(trace, root, "Microsoft.AspNetCore.Http.HostString", "FromUriComponent", 20, 1, returnValue: "shop.example.com");
        Call(trace, root, "Microsoft.AspNetCore.Http.Features.HttpRequestFeature", "get_Path", 30, 1, returnValue: "/orders");
        Call(trace, root, "Microsoft.AspNetCore.Http.Features.HttpRequestFeature", "get_Method", 40, 1, returnValue: "POST");
        // Instance id 7 ties this constructor, and the command text it receives, to the
        // ExecuteNonQuery on the next line.
        Call(trace, root, "System.Data.SqlClient.SqlCommand", ".ctor", 100, 10, instanceId: 7, arguments: ("cmdText", "INSERT INTO Orders VALUES (@id)"));
        Call(trace, root, "System.Data.SqlClient.SqlCommand", "ExecuteNonQuery", 200, 900, instanceId: 7);
        // The status getter's return value of 201 becomes StatusCode, even though it comes after
        // the SQL calls.
        Call(trace, root, "Microsoft.AspNetCore.Http.Features.HttpResponseFeature", "get_StatusCode", 4000, 1, returnValue: 201);

        var result = PostProcess(new DetailsBundle(trace) { ProcessType = ProcessType.AspNetCore });

        var http = Assert.IsType<HttpTraceDetails>(result.PrimaryTrace);
        Assert.Equal("https://shop.example.com/orders", http.Url);
        Assert.Equal("POST", http.Verb);
        Assert.Equal(201, http.StatusCode);
        var query = Assert.Single(http.Queries);
        Assert.Equal("INSERT INTO Orders VALUES (@id)", query.CommandText);
        var queryCall = Assert.Single(http.Calls.OfType<ProfiledQueryCall>());
        // The query call takes its timing from ExecuteNonQuery (200 and 900), not from the
        // constructor, and keeps the root as its parent.
        Assert.Equal((query.QueryId, root.Id, 200L, 900L), (queryCall.QueryId, queryCall.ParentId, queryCall.Timestamp, queryCall.Duration));
    }

    /// <summary>
    /// Consecutive calls to the same method under one parent are expected to collapse into a single
    /// call. The two User calls to the app class must stay apart.
    /// </summary>
    [Fact]
    public void NodeTraceTakesTheNodeProviderWhichCombinesRepeatedCalls()
    {
        var trace = new HttpTraceDetails(11, 1, 1, "key") { LanguageType = LanguageType.Node, Url = "https://api.example.com/users", Frequency = 1_000_000L };
        var root = Call(trace, null, "app", "getUsers", 0, 1000, MethodCallSource.User);
        // Three queries run at 100, 140 and 160, lasting 30, 10 and 20. Merged, they give count 3,
        // start 100, total 60, min 10 and max 30.
        Call(trace, root, "pg", "query", 100, 30);
        Call(trace, root, "pg", "query", 140, 10);
        Call(trace, root, "pg", "query", 160, 20);
        Call(trace, root, "app", "render", 300, 50, MethodCallSource.User);

        var result = PostProcess(new DetailsBundle(trace) { ProcessType = ProcessType.NodeJs });

        var children = result.PrimaryTrace.GetChildrenByParentId(root.Id).Cast<ProfiledMethodCall>().ToList();
        // Two children remain under the root: the merged query and render.
        Assert.Equal(2, children.Count);
        var queries = children[0];
        Assert.Equal("query", result.PrimaryTrace.FindMethodInfo(queries.FunctionId).MethodName);
        Assert.Equal((3, 100L, 60L, 10L, 30L), (queries.InstanceCount, queries.Timestamp, queries.Duration, queries.MinDuration, queries.MaxDuration));
    }

    /// <summary>
    /// Two .NET Framework thread traces are linked through the values their calls share.
    /// SetStartHelper and ThreadStart both carry start 500. The value 900 returned by
    /// ExecutionContext.Capture reappears as RunInternal's executionContext.
    /// </summary>
    [Fact]
    public void DotNetFrameworkThreadsAreCorrelatedIntoOneBundle()
    {
        TraceDetails Thread(int threadId) => new(12, threadId, threadId, "key")
        {
            LanguageType = LanguageType.DotNetFramework,
            RuntimeDetails = new DotNetFrameworkRuntimeDetails { RuntimeVersion = new Version(4, 8) },
            Frequency = 1_000_000L
        };
        // Thread 1 starts a thread for callback 500 in execution context 900; thread 2 runs it.
        var main = Thread(1);
        var root = Call(main, null, "Jobs.Program", "Main", 0, 1000, MethodCallSource.User);
        Call(main, root, "System.Threading.Thread", "SetStartHelper", 10, 5, arguments: ("start", 500L));
        var start = Call(main, root, "System.Threading.Thread", "Start", 20, 20);
        Call(main, start, "System.Threading.ExecutionContext", "Capture", 25, 5, returnValue: 900L);
        Call(main, root, "Jobs.Program", "Wait", 50, 900, MethodCallSource.User);
        var worker = Thread(2);
        var threadStart = Call(worker, null, "System.Threading.ThreadHelper", "ThreadStart", 100, 500, arguments: ("start", 500L));
        var run = Call(worker, threadStart, "System.Threading.ExecutionContext", "RunInternal", 110, 480,
            arguments: [("executionContext", 900L), ("callback", 1L), ("state", 0L)]);
        Call(worker, run, "Jobs.Worker", "DoWork", 120, 400, MethodCallSource.User);

        var detectionInput = new PostProcessingQueue(10);
        var detected = new CorrelationQueue();
        var output = new PostProcessingQueue(10);
        var detection = new ThreadDetectionWorker(detectionInput, detected, NullLogger.Instance, new AgentConfiguration(), null);
        var correlation = new ThreadCorrelationWorker(detected, output, NullLogger.Instance, new DateProvider(),
            new ThreadCorrelationStrategyFactory(NullLogger.Instance, new DateProvider()), CancellationToken.None);
        detectionInput.Enqueue(new DetailsBundle(main) { ProcessType = ProcessType.Console });
        detectionInput.Enqueue(new DetailsBundle(worker) { ProcessType = ProcessType.Console });
        // Detection must run first, because correlation only reads what detection has put on the
        // shared CorrelationQueue.
        detection.ExecuteOnce();
        correlation.ExecuteInternal();

        var bundle = output.Dequeue();
        // A null second Dequeue shows the two threads came out as exactly one bundle.
        Assert.Null(output.Dequeue());
        Assert.Same(main, bundle.PrimaryTrace);
        Assert.Same(worker, Assert.Single(bundle.ThreadTraces));
        // The worker trace ends up owned by thread 1, and the main trace gains one
        // ProfiledThreadCall that points to thread 2.
        Assert.Equal(1, worker.OwnerThreadId);
        var exit = Assert.Single(main.Calls.OfType<ProfiledThreadCall>());
        Assert.Equal(2, exit.ThreadId);
    }

    /// <summary>
    /// Here the link runs through the thread pool. The request captures context 900 and enqueues
    /// callback 42. The pool thread's RunInternal receives executionContext 900 and state 42.
    /// </summary>
    [Fact]
    public void AsyncFlowIsCorrelatedByV2IntoOneBundle()
    {
        TraceDetails Thread(int threadId) => new(13, threadId, threadId, "key")
        {
            LanguageType = LanguageType.DotNetCore,
            RuntimeDetails = new DotNetCoreRuntimeDetails { RuntimeVersion = new Version(8, 0) },
            Frequency = 1_000_000L
        };
        // The request (function id 100 marks an entry point) queues task 42 to the thread pool,
        // which runs it on thread 2.
        var request = Thread(1);
        // The info is registered with function id 100 before Call runs. Call then finds it by name
        // and reuses it, so the Handle root carries id 100.
        request.Add(new ProfiledMethodInfo { FunctionId = 100, ClassName = "Shop.Api", MethodName = "Handle", Source = MethodCallSource.User });
        var root = Call(request, null, "Shop.Api", "Handle", 0, 1000, MethodCallSource.User);
        Call(request, root, "System.Threading.ExecutionContext", "Capture", 5, 1, returnValue: 900L);
        Call(request, root, "System.Threading.ThreadPoolWorkQueue", "Enqueue", 10, 5, arguments: ("callback", 42L));
        var pool = Thread(2);
        var run = Call(pool, null, "System.Threading.ExecutionContext", "RunInternal", 100, 500,
            arguments: [("executionContext", 900L), ("callback", 1L), ("state", 42L)]);
        Call(pool, run, "Shop.Api", "SaveOrder", 110, 400, MethodCallSource.User);

        var input = new PostProcessingQueue(10);
        var output = new PostProcessingQueue(10);
        var manager = new AsyncCorrelationManager();
        var worker = new V2ThreadCorrelationWorker(input, output, manager, new ExecutionFlowBundleWriter(),
            new PostProcessingStateMediator(), new AgentConfiguration(), NullLogger.Instance);
        input.Enqueue(new DetailsBundle(request) { ProcessType = ProcessType.AspNetCore });
        input.Enqueue(new DetailsBundle(pool) { ProcessType = ProcessType.AspNetCore });
        // ExecuteInternal only takes in both bundles. Nothing reaches the output until the manager
        // solves the flow.
        worker.ExecuteInternal();
        // The worker's solver loop solves the pending flow once both threads have arrived.
        manager.AttemptSolveOfCurrentFlows();

        var written = output.Dequeue();
        Assert.Null(output.Dequeue());
        // The pool thread is not kept as a separate thread trace. Its SaveOrder call must show up
        // among the primary trace's calls, named in the Class::Method form of FullName.
        Assert.Empty(written.ThreadTraces);
        var names = written.PrimaryTrace.Calls.OfType<ProfiledMethodCall>().Select(c => written.PrimaryTrace.FindMethodInfo(c.FunctionId).FullName).ToList();
        Assert.Contains("Shop.Api::SaveOrder", names);
    }

    [Fact]
    public void AnEnqueueFollowedByItsCompletingFrameIsWrappedByItInTheV2Flow()
    {
        var trace = new TraceDetails(14, 1, 1, "key") { RuntimeDetails = new DotNetCoreRuntimeDetails { RuntimeVersion = new Version(8, 0) } };
        // Builds a ParsedFrame over a new call whose method name is the action's name and links it
        // into its parent's Children. Every call has timestamp 0 and duration 1, so only the
        // tree's shape and actions count.
        ParsedFrame Frame(ParsedFrame? parent, FrameAction action)
        {
            var call = Call(trace, parent?.Call, "Shop.Api", action.ToString(), 0, 1);
            var frame = new ParsedFrame(trace, call, trace.FindMethodInfo(call.FunctionId)) { Action = action, Parent = parent };
            parent?.Children.Add(frame);
            return frame;
        }
        var root = Frame(null, FrameAction.CodeExecution);
        Frame(root, FrameAction.CodeExecution);
        var enqueue = Frame(root, FrameAction.EnqueueTaskToThreadPool);
        var completes = Frame(root, FrameAction.CompletesTask);
        // TaskInstanceId is set on the returned frame after it has been added to the completing
        // frame.
        Frame(completes, FrameAction.PushContinuation).TaskInstanceId = 42;

        // The tree is root with CodeExecution, EnqueueTaskToThreadPool and CompletesTask, and a
        // PushContinuation for task 42 under CompletesTask. Exactly one flow is expected from it.
        var flow = Assert.Single(LogicalFlowBuilder.BuildFromCallTree(root));

        // The enqueue frame has moved out of the root's children and become the only child of
        // CompletesTask. It takes its ContinuationTaskId of 42 from the PushContinuation frame.
        Assert.Equal(new[] { FrameAction.CodeExecution, FrameAction.CompletesTask }, flow.Children.Select(c => c.Action));
        Assert.Same(enqueue, Assert.Single(completes.Children));
        Assert.Equal(42, enqueue.ContinuationTaskId);
    }

    /// <summary>
    /// Builds a .NET Core HTTP trace with the Url already set, so the query tests need no request
    /// getter calls.
    /// </summary>
    private static HttpTraceDetails DotNetCoreTrace(int id) => new(id, 1, 1, "key")
    {
        LanguageType = LanguageType.DotNetCore,
        Url = "https://shop.example.com/orders",
        RuntimeDetails = new DotNetCoreRuntimeDetails { RuntimeVersion = new Version(8, 0) },
        Frequency = 1_000_000L
    };

    [Fact]
    public void OracleQueryTakesHostAndServiceFromADescriptorWithSpaces()
    {
        var trace = DotNetCoreTrace(15);
        var root = Call(trace, null, "Shop.Controllers.OrdersController", "Update", 0, 5000, MethodCallSource.User);
        // The connection gets instance id 9. The command below passes 9 as its conn argument,
        // which is how the query finds this connection string.
        Call(trace, root, "Oracle.DataAccess.Client.OracleConnection", ".ctor", 10, 1, instanceId: 9, arguments:
            ("connectionString", "Data Source = (DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db1)(PORT=1521)) (CONNECT_DATA=(SERVICE_NAME=orcl)));User Id=app"));
        Call(trace, root, "Oracle.DataAccess.Client.OracleCommand", ".ctor", 20, 1, instanceId: 7, arguments: [("cmdText", "UPDATE ORDERS SET STATE = 1"), ("conn", 9L)]);
        Call(trace, root, "Oracle.DataAccess.Client.OracleCommand", "ExecuteNonQuery", 30, 100, instanceId: 7);

        var query = Assert.Single(PostProcess(new DetailsBundle(trace) { ProcessType = ProcessType.AspNetCore }).PrimaryTrace.Queries);

        Assert.Equal(("db1", "orcl"), (query.Host, query.Database));
    }

    [Fact]
    public void RedisCommandsTakeHostAndDatabaseFromTheParsedOptionsTheyConnectedWith()
    {
        var trace = DotNetCoreTrace(16);
        var root = Call(trace, null, "Shop.Controllers.CartsController", "Get", 0, 5000, MethodCallSource.User);
        // Each value feeds the next call. Parse returns 31, Connect takes 31 and returns 41,
        // GetDatabase runs on instance 41 and returns 51. StringGet and StringSet then run on
        // instance 51.
        Call(trace, root, "StackExchange.Redis.ConfigurationOptions", "Parse", 10, 1, returnValue: 31L,
            arguments: ("configuration", "cache1:6379,password=secret,defaultDatabase=2"));
        var connect = Call(trace, root, "StackExchange.Redis.ConnectionMultiplexer", "Connect", 20, 1, returnValue: 41L, arguments: ("configuration", 31L));
        // Call types every argument as String. This one is switched to Object because it holds the
        // id returned by Parse, not text.
        connect.Arguments[0].Type = VariableType.Object;
        Call(trace, root, "StackExchange.Redis.ConnectionMultiplexer", "GetDatabase", 30, 1, instanceId: 41, returnValue: 51L);
        Call(trace, root, "StackExchange.Redis.RedisDatabase", "StringGet", 40, 5, instanceId: 51);
        Call(trace, root, "StackExchange.Redis.RedisDatabase", "StringSet", 50, 5, instanceId: 51);

        var queries = PostProcess(new DetailsBundle(trace) { ProcessType = ProcessType.AspNetCore }).PrimaryTrace.Queries;

        Assert.Equal(new[] { "GET", "SET" }, queries.Select(q => q.CommandText));
        // Both commands carry host cache1:6379 and database 2, both taken from the string given to
        // Parse.
        Assert.All(queries, q => Assert.Equal(("cache1:6379", "2"), (q.Host, q.Database)));
    }
}
