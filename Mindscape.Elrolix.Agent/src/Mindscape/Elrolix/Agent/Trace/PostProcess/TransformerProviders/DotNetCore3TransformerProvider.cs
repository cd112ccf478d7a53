using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Trace.Filters;
using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.UriBuilders;
using Mindscape.Elrolix.Agent.Transformers.Cleaners;
using Mindscape.Elrolix.Agent.Transformers.Database;
using Mindscape.Elrolix.Agent.Transformers.Services;
using Mindscape.Elrolix.Agent.Transformers.DotNetSystem;
using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Extensions.Logging;
using Elrolix.Agent.Core.Transformers.KnownLibraries;
using Elrolix.Agent.Core.Transformers.Services;
using Aggregation = Mindscape.Elrolix.Agent.Transformers.Aggregation;
using Fillers = Mindscape.Elrolix.Agent.Transformers.Fillers;
using Mcp = Mindscape.Elrolix.Agent.Transformers.Mcp;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.TransformerProviders
{
  /// <summary>
  /// Supplies the transformer groups and bundle filters used for ASP.NET Core traces from .NET Core
  /// 3 or later. Each instance holds its own mutable lists, built by field initializers and then
  /// extended in the constructor.
  /// </summary>
  public class DotNetCore3TransformerProvider : ITransformerProvider
  {
    private readonly ILogger _logger;
    private readonly IAgentSettingsStore _agentSettingsStore;
    // For readability, use the following independent, static helper methods to describe exact call routing.
    private static ITraceTransformer Exact(ITraceTransformer transformer, params (string ClassName, string MethodName)[] calls)
    {
      // Routes the transformer only to frames whose class and method name both match one of the
      // given pairs.
      return RoutedTraceTransformer.ForExactCalls(transformer, calls);
    }

    private static ITraceTransformer Classes(ITraceTransformer transformer, params string[] classNames)
    {
      // Routes the transformer to any method of the named classes.
      return RoutedTraceTransformer.ForClasses(transformer, classNames);
    }

    private static ITraceTransformer ClassesWithPrefix(ITraceTransformer transformer, params string[] classPrefixes)
    {
      // Routes the transformer to classes whose names start with one of the given prefixes.
      return RoutedTraceTransformer.ForClassPrefixes(transformer, classPrefixes);
    }

    private static ITraceTransformer ExactWithArgumentsAndInstance(ITraceTransformer transformer, params (string ClassName, string MethodName)[] calls)
    {
      // Like Exact, but the route also requires the frame to carry its arguments and instance,
      // which the routed transformer reads.
      return RoutedTraceTransformer.ForExactCallsRequiringArgumentsAndInstance(transformer, calls);
    }

    private static ITraceTransformer Methods(ITraceTransformer transformer, params string[] methodNames)
    {
      // Routes the transformer by method name alone, whatever the class.
      return RoutedTraceTransformer.ForMethods(transformer, methodNames);
    }

    /// <summary>
    /// Transformers run in groups, and the group order matters: later groups rely on frames that
    /// earlier groups have combined, populated or renamed. Extraction runs before the cleaners so
    /// the details come out of frames that are then removed, and duration correction runs last, on
    /// the cleaned tree. The array is fixed at five groups, and the constructor appends to index 3
    /// directly.
    /// </summary>
    private readonly List<ITraceTransformer>[] _postProcessingTransformerGroups =
    [
      [
        // Handle method calls that follow in a tail-call sequence. This allows for arguments and results to be
        // borrowed between sequential calls where required. eg. Calls by polymorphic calls (call constraint.Method())
        StandardTransformerRouting.PostProcessingTailCalls(new CombineKnowTailCalls(CombineKnowTailCalls.PostProcessingKnownActionableMethods)),
        // Removes call frames that are considered overloaded calls. These calls are combined into a single call to
        // reduce noise in the trace and provide better categorization as they're related.
        // eg. Stream.Read/ReadAsync/ReadByte all internally call a base Read method that is cleaned up afterwards.
        StandardTransformerRouting.KnownOverloadedCalls(new RemoveKnownOverloadedCalls())
      ],
      [
        Exact(new PopulateAutomaticRequestDetails(),
          (ClassName: "Elrolix.Apm.StartupHook.RequestContextBridge", MethodName: "ReportRequestStarted"),
          (ClassName: "Elrolix.Apm.StartupHook.RequestContextBridge", MethodName: "ReportRequestCompleted"),
          (ClassName: "Mindscape.Elrolix4Net.BackgroundScopeBridge", MethodName: "ReportScopeStarted"),
          (ClassName: "Mindscape.Elrolix4Net.BackgroundScopeBridge", MethodName: "ReportScopeCompleted")),
        Classes(new PopulateHttpDetails(),
          "Microsoft.AspNetCore.Hosting.Internal.HostingApplication"),
        Methods(new PopulateHttpStatusCode(),
          "StatusCanHaveBody",
          "ToStatusBytes"),
        Methods(new PopulateAspNetCoreHttpDetails(new BestAvailableUriBuilder()),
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
          WellKnownHttpRelatedNames.KestrelSetMethodMethodName),
        Exact(new ExtractMySqlQueries(),
          (ClassName: "MySql.Data.MySqlClient.MySqlCommand", MethodName: ".ctor"),
          (ClassName: "MySql.Data.MySqlClient.MySqlCommand", MethodName: "set_CommandText")),
        Exact(new ExtractMySqlConnectorQueries(),
          (ClassName: "MySqlConnector.MySqlCommand", MethodName: ".ctor"),
          (ClassName: "MySqlConnector.MySqlCommand", MethodName: "set_CommandText")),
        Exact(new ExtractSystemDataCommonQueries(),
          (ClassName: "System.Data.Common.DbCommand", MethodName: ".ctor"),
          (ClassName: "System.Data.Common.DbCommand", MethodName: "set_CommandText")),
        Exact(new ExtractPostgresQueries(),
          (ClassName: "Npgsql.NpgsqlCommand", MethodName: ".ctor"),
          (ClassName: "Npgsql.NpgsqlCommand", MethodName: "set_CommandText")),
        Exact(new ExtractMicrosoftSqlServerQueries(),
          (ClassName: "System.Data.SqlClient.SqlCommand", MethodName: ".ctor"),
          (ClassName: "System.Data.SqlClient.SqlCommand", MethodName: "set_CommandText"),
          (ClassName: "Microsoft.Data.SqlClient.SqlCommand", MethodName: ".ctor"),
          (ClassName: "Microsoft.Data.SqlClient.SqlCommand", MethodName: "set_CommandText")),
        Exact(new ExtractEDBPostgresQueries(),
          (ClassName: "EnterpriseDB.EDBClient.EDBCommand", MethodName: ".ctor"),
          (ClassName: "EnterpriseDB.EDBClient.EDBCommand", MethodName: "set_CommandText")),
        Exact(new ExtractOracleQueries(),
          (ClassName: "Oracle.DataAccess.Client.OracleCommand", MethodName: ".ctor"),
          (ClassName: "Oracle.DataAccess.Client.OracleCommand", MethodName: "set_CommandText")),
        Exact(new ExtractElasticSearchQueries(),
          (ClassName: "Elasticsearch.Net.Connection.HttpConnection", MethodName: "GetSync"),
          (ClassName: "Elasticsearch.Net.Connection.HttpConnection", MethodName: "PostSync"),
          (ClassName: "Elasticsearch.Net.Connection.HttpConnection", MethodName: "PutSync"),
          (ClassName: "Elasticsearch.Net.Connection.HttpConnection", MethodName: "HeadSync"),
          (ClassName: "Elasticsearch.Net.Connection.HttpConnection", MethodName: "DeleteSync"),
          (ClassName: "Elasticsearch.Net.HttpConnection", MethodName: "CreateHttpWebRequest"),
          (ClassName: "Elasticsearch.Net.HttpConnection", MethodName: "CreateHttpRequestMessage"),
          (ClassName: "Elasticsearch.Net.HttpWebRequestConnection", MethodName: "CreateHttpWebRequest")),
        ExactWithArgumentsAndInstance(new ExtractServiceStackRedisQueries(),
          (ClassName: "ServiceStack.Redis.RedisNativeClient", MethodName: "SendCommand")),
        Classes(new ExtractStackExchangeRedisQueries(),
          "StackExchange.Redis.RedisDatabase"),
        ClassesWithPrefix(new ExtractDruidQueries(),
          "Elrolix.Druid4Net.Requester"),
        Exact(new ExtractHttpExternalCalls(),
          (ClassName: "System.Net.HttpWebRequest", MethodName: "GetResponse")),
        Exact(new ExtractHttpClientExternalCalls(null),
          (ClassName: WellKnownHttpRelatedNames.HttpClientClassName, MethodName: WellKnownHttpRelatedNames.HttpClientPrepareRequestMessageMethodName),
          (ClassName: "System.Net.Http.HttpRequestMessage", MethodName: "InitializeValues"))
      ],
      [
        // Extract MCP tool name from first child frame (method name) before it's removed
        Exact(new Mcp.PopulateMcpToolName(),
          (ClassName: "Elrolix.API.ApiService.Mcp.McpCorrelationMarkers", MethodName: "ToolStarted")),
        // Known libraries, e.g. Dapper, classify their own owning frames after custom extractors have identified
        // the useful method and after generic cleanup has removed boilerplate libraries.
        StandardTransformerRouting.KnownLibraries(new MarkKnownLibraries()),
        // Allows the call durations of async state machines to be seen clearer in methods that await multiple APIs
        // Also We merge any `AsyncTaskMethodBuilder`, `ConfiguredTaskAwaiter` & `TaskAwaiter` that calls MoveNext
        // and rename it to its underlying state machines
        StandardTransformerRouting.AsyncMoveNext(new RenameMoveNextFrames()),
        // Dotnet specific system frames
        StandardTransformerRouting.DotNetSystem(new DotNet()),
        // Replaces IIS based system calls, e.g IIS HTTP Modules with appropriately named method calls
        StandardTransformerRouting.IisSystemFrames(new ReplaceAspNetCoreIISSystemFrames()),
        // Replaces Kestrel based system calls, e.g Host Filter with appropriately named method calls
        StandardTransformerRouting.KestrelSystemFrames(new ReplaceAspNetCoreKestrelSystemFrames())
      ],
      [
        // Cleaner for MCP correlation markers from First Frame detail source
        Exact(new CleanMcpCorrelationMarkers(),
          (ClassName: "Elrolix.API.ApiService.Mcp.McpCorrelationMarkers", MethodName: "ToolStarted")),
        // Known automatic request and background scope capture infrastructure frames.
        StandardTransformerRouting.AutomaticRequestInfrastructure(new CleanAutomaticRequestMarkers()),
        // Cleaner for redis system singletons
        new CleanRedisFactoryFrames(),
        // Cleaner for Elrolix4Net  & Agent specific implementation
        StandardTransformerRouting.ElrolixCalls(new CleanElrolix4NetCalls()),
        // Cleaner for database specific calls
        StandardTransformerRouting.DatabaseCalls(new CleanDatabaseFrames()),
        // Cleaner for ASP.NET Core inspection frames
        StandardTransformerRouting.AspNetCoreInspectionCalls(new RemoveAspNetCoreInspectionFrames()),
        // Cleaner for Http external calls attached to ASP.NET call frames
        StandardTransformerRouting.HttpExternalCalls(new CleanHttpExternalCalls()),
        // Cleaner for known libraries frames from ASP.NET call frames (e.g. Dapper, Elasticsearch)
        StandardTransformerRouting.ElasticSearchCalls(new CleanKnownLibraryFrames()),
        StandardTransformerRouting.AspNetCoreViewRenderingCalls(new CleanAspNetCoreViewRenderingCalls()),
        // Cleaner for async state machine frames
        StandardTransformerRouting.AsyncStateMachineCalls(new CleanAsyncStateMachine()),
        // Cleaner for system singletons
        StandardTransformerRouting.SystemCalls(new CleanSystemFrames()),
        // Cleaners for thread correlation calls
        StandardTransformerRouting.ThreadCorrelationCalls(new CleanThreadCorrelationCalls()),
        // Cleaners for closure calls
        StandardTransformerRouting.ClosureCalls(new CleanClosureFrames())
      ],
      [
        // Correct durations for async method calls
        new CollapseAsyncMoveNextContinuations(),
        new ExpandAutomaticOperationCallDurations(),
        // Calls that were terminated early duration needs to be filled based on thread duration
        new Fillers.TerminatedThreadDurationFiller(),
        // Calls that was "sleeping" the thread till resumed should be measured based on the thread duration not call duration
        new Fillers.ThreadSleepDurationFiller(),
        // Naming of ASP.NET Core middleware invocations based on incoming requests
        StandardTransformerRouting.MiddlewareInvocations(new NameMiddlewareInvocations()),
        // Repeat calls of the same method
        new Aggregation.CombineRepeatingMethodCalls(sources: [MethodCallSource.BundleMarker,
                                                              MethodCallSource.StateMachineMoveNext])
      ]
    ];

    /// <summary>
    /// Operation classification filters are kept apart from the post-processing filters and are
    /// exposed through a property of their own.
    /// </summary>
    private readonly List<IBundleFilter> _operationClassificationFilters =
    [
      // Clear only traces that look like inbound ASP.NET Core requests, but do not have full request-marker details.
      new InboundHttpRequestFilter()
    ];

    /// <summary>
    /// Post-processing filters run after all transformer groups have finished. Each one decides
    /// whether a bundle is kept; the list order is the order in which they are applied.
    /// </summary>
    private readonly List<IBundleFilter> _postProcessingFilters =
    [
      new RedundantInformationFilter(),
      new SnowWhiteFilter(),
      new StaticResourceWebFilter(), // removes all static requests against asp.net core (get image.png, page.css)
      new ThreadIdleLoopFilter(),
      new NoUserMethodsFilter(),
      new InvalidCallFilter(),
      new EmptyThreadFilter()
    ];

    public DotNetCore3TransformerProvider(IAgentSettingsStore agentSettingsStore, ILogger logger)
    {
      _logger = logger;
      _agentSettingsStore = agentSettingsStore;

      // Insert the Cleaner filter after the transforms have run and the ensure frequency filter
      _postProcessingTransformerGroups[3].Add(new CleanFilteredFrames(agentSettingsStore));
      // The frequency filter takes the logger, so it is appended here, after the field initializer
      // has built the list. That makes it always the last post-processing filter.
      _postProcessingFilters.Add(new EnsureFrequencyFilter(_logger));
    }

    public virtual bool Handles(DetailsBundle bundle)
    {
      // Only bundles from ASP.NET Core processes whose primary trace is .NET Core on runtime major
      // version 3 or higher are handled; for example 3.1 and 8.0 pass, 2.2 fails. The null and
      // type checks come before the cast, so a missing primary trace, missing runtime details, or
      // details of another runtime type return false instead of throwing.
      return bundle.ProcessType == ProcessType.AspNetCore &&
             bundle.PrimaryTrace != null &&
             bundle.PrimaryTrace.LanguageType == LanguageType.DotNetCore &&
             bundle.PrimaryTrace.RuntimeDetails != null &&
             bundle.PrimaryTrace.RuntimeDetails is DotNetCoreRuntimeDetails &&
             ((DotNetCoreRuntimeDetails) bundle.PrimaryTrace.RuntimeDetails).RuntimeVersion.Major >= 3;
    }

    /// <summary>
    /// This returns the live array and not a copy, so callers share the same lists that the
    /// constructor extended.
    /// </summary>
    public virtual List<ITraceTransformer>[] PostProcessingTransformers
    {
      get { return _postProcessingTransformerGroups; }
    }

    public virtual int OperationClassificationTransformerGroupCount
    {
      // The first two transformer groups (tail-call and overload cleanup, then request, query and
      // outbound-call extraction) are the ones counted for operation classification. Any
      // reordering or insertion of groups ahead of index 2 changes which transformers this count
      // covers, so it must be kept in step with the array layout.
      get { return 2; }
    }

    public virtual List<IBundleFilter> OperationClassificationFilters
    {
      get { return _operationClassificationFilters; }
    }

    public virtual List<IBundleFilter> PostProcessingFilters
    {
      get { return _postProcessingFilters; }
    }

    // No thread correlation transformers or filters run for these bundles.
    public virtual List<ITraceTransformer>[] ThreadCorrelationTransformers => [];

    public virtual List<IBundleFilter> ThreadCorrelationFilters => [];
  }
}
