/*
 * Supplies a .NET trace pipeline with ordered groups of trace transformers and lists of bundle
 * filters, and decides through Handles which bundles it serves by their ProcessType. The
 * constructor stores the logger and then builds the five post-processing groups and the
 * post-processing filter list, both of which depend on that logger. The thread-correlation groups,
 * the thread-correlation filter and the operation-classification filter are field initializers and
 * take no constructor input. Many transformers are wrapped by the private routing helpers or
 * StandardTransformerRouting, so each is registered together with the classes or methods it
 * targets. The properties return the stored arrays and lists themselves, so any change a caller
 * makes to them is seen by every later reader.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.Agent.Transformers.AspNet;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.UriBuilders;
using Mindscape.Elrolix.Agent.Transformers.Cleaners;
using Mindscape.Elrolix.Agent.Transformers.Correlation;
using Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadEntry;
using Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadExit;
using Mindscape.Elrolix.Agent.Transformers.Database;
using Mindscape.Elrolix.Agent.Transformers.Fillers;
using Mindscape.Elrolix.Agent.Transformers.Owin;
using Mindscape.Elrolix.Agent.Transformers.Services;
using Mindscape.Elrolix.Agent.Transformers.DotNetSystem;
using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Extensions.Logging;
using Elrolix.Agent.Core.Transformers.Cleaners;
using Elrolix.Agent.Core.Transformers.Correlation.ThreadExit;
using Elrolix.Agent.Core.Transformers.KnownLibraries;
using Elrolix.Agent.Core.Transformers.Services;
using HttpDetails = Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.TransformerProviders
{
    /// <summary>
    /// Implements ITransformerProvider for .NET process types, with one instance holding both the
    /// post-processing set and the thread-correlation set of transformers and filters.
    /// </summary>
    public class DotNetTransformerProvider : ITransformerProvider
    {
        /// <summary>
        /// Shared with ExtractHttpClientExternalCalls and EnsureFrequencyFilter, which receive it
        /// while the groups and filters are built.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Holds five lists, indexed 0 to 4 in the order written in InitTransformerGroups. It is
        /// assigned only there and not in a field initializer, because the HTTP client extractor
        /// needs _logger and a C# field initializer cannot read an instance field.
        /// </summary>
        private List<ITraceTransformer>[] _postProcessingTransformerGroups;
        /// <summary>
        /// Assigned once by InitializePostProcessingFilters. It stays null if that method is never
        /// called.
        /// </summary>
        private List<Filters.IBundleFilter> _postProcessingFilters;

        /// <summary>
        /// Holds only InboundHttpRequestFilter. Because OperationClassificationFilters returns this
        /// same list, every caller shares one instance.
        /// </summary>
        private readonly List<Filters.IBundleFilter> _operationClassificationFilters = new List<Filters.IBundleFilter>()
            {
                new Filters.InboundHttpRequestFilter()
            };

        /// <summary>
        /// maximumTraceDurationMicroseconds is used for nothing except being passed to the
        /// MinimumDurationFilter constructor.
        /// </summary>
        public DotNetTransformerProvider(ILogger logger, int maximumTraceDurationMicroseconds)
        {
            // Must be assigned before the two init calls below. Both read _logger, and if the
            // order changed they would pass null into ExtractHttpClientExternalCalls and
            // EnsureFrequencyFilter.
            _logger = logger;
            
            // Builds the transformer groups first. The two init calls do not depend on each other,
            // so only the _logger assignment above has to come before them.
            InitTransformerGroups();
            // Fills _postProcessingFilters, the value PostProcessingFilters returns.
            InitializePostProcessingFilters(maximumTraceDurationMicroseconds);
        }

        /// <summary>
        /// Replaces _postProcessingTransformerGroups with a new five-element array each time it is
        /// called. Inside a group, transformers keep the order they are written in, and groups keep
        /// their array position.
        /// </summary>
        private void InitTransformerGroups()
        {
            // The array position is the group number in the comments below: index 0 is Group 1 and
            // index 4 is Group 5.
            _postProcessingTransformerGroups = new[]
            {
//Group 1 - Tail calls and removing duplicates
                new List<ITraceTransformer>
                {
                    // Uses the PostProcessingKnownActionableMethods set. The thread-correlation
                    // Group 1 uses ThreadDetectionKnownActionableMethods, so the two pipelines
                    // collapse different known tail calls.
                    StandardTransformerRouting.PostProcessingTailCalls(new CombineKnowTailCalls(CombineKnowTailCalls.PostProcessingKnownActionableMethods)),
                    StandardTransformerRouting.KnownOverloadedCalls(new RemoveKnownOverloadedCalls()),
                },

// Group 2
                new List<ITraceTransformer>
                {
                    Exact(new Mindscape.Elrolix.Agent.Transformers.AspNet.PopulateHttpDetails(), ("System.Web.Hosting.PipelineRuntime", "ProcessRequestNotification")),
                    Classes(new Mindscape.Elrolix.Agent.Transformers.AspNetCore.PopulateHttpDetails(), "Microsoft.AspNetCore.Hosting.Internal.HostingApplication"),
                                        
                    Exact(new Mindscape.Elrolix.Agent.Transformers.AspNet.PopulateHttpStatusCode(), ("System.Web.HttpResponse", "set_StatusCode"), ("System.Web.HttpResponse", "SetStatusCode"), ("System.Web.HttpRuntime", "UpdatePerfCounters")),
                    Methods(new Mindscape.Elrolix.Agent.Transformers.AspNetCore.PopulateHttpStatusCode(), "StatusCanHaveBody", "ToStatusBytes"),

                    Methods(new PopulateAspNetCoreHttpDetails(new BestAvailableUriBuilder()), HttpDetails.WellKnownHttpRelatedNames.HttpFeatureGetPathMethodName, HttpDetails.WellKnownHttpRelatedNames.HttpFeatureGetMethodMethodName, HttpDetails.WellKnownHttpRelatedNames.HttpFeatureGetSchemeMethodName, HttpDetails.WellKnownHttpRelatedNames.HttpFeatureSetSchemeMethodName, HttpDetails.WellKnownHttpRelatedNames.HttpFeatureGetStatusCodeMethodName, HttpDetails.WellKnownHttpRelatedNames.SetScheme_MethodName,
                                     HttpDetails.WellKnownHttpRelatedNames.GetScheme_MethodName, HttpDetails.WellKnownHttpRelatedNames.HttpConnectionStartLineMethodName, HttpDetails.WellKnownHttpRelatedNames.IISHttpContextGetOriginalPathMethodName, HttpDetails.WellKnownHttpRelatedNames.SetErrorResponseHeadersMethodName, HttpDetails.WellKnownHttpRelatedNames.AspNetCoreHostStringFromUriComponentMethodName,
                                     HttpDetails.WellKnownHttpRelatedNames.KestrelIsHostHeaderValidMethodName, HttpDetails.WellKnownHttpRelatedNames.HttpSys_GetKnowHeaderHelper_MethodName, HttpDetails.WellKnownHttpRelatedNames.KestrelGetPathMethodName, HttpDetails.WellKnownHttpRelatedNames.KestrelGetMethodMethodName, HttpDetails.WellKnownHttpRelatedNames.KestrelSetMethodMethodName
                        ),
                    
                    Exact(new PopulateRequestDuration(), ("System.Web.HttpRuntime", "FinishPipelineRequest")),
                    Exact(new Mindscape.Elrolix.Agent.Transformers.Owin.PopulateHttpDetails(), ("Microsoft.Owin.Host.HttpListener.OwinHttpListener", "StartProcessingRequest")),
                    Exact(new Mindscape.Elrolix.Agent.Transformers.Owin.PopulateHttpStatusCode(), ("Microsoft.Owin.OwinResponse", "set_StatusCode")),

                    Exact(new ExtractMySqlQueries(), ("MySql.Data.MySqlClient.MySqlCommand", ".ctor"), ("MySql.Data.MySqlClient.MySqlCommand", "set_CommandText")),
                    Exact(new ExtractMySqlConnectorQueries(), ("MySqlConnector.MySqlCommand", ".ctor"), ("MySqlConnector.MySqlCommand", "set_CommandText")),
                    Exact(new ExtractSystemDataCommonQueries(), ("System.Data.Common.DbCommand", ".ctor"), ("System.Data.Common.DbCommand", "set_CommandText")),
                    Exact(new ExtractPostgresQueries(), ("Npgsql.NpgsqlCommand", ".ctor"), ("Npgsql.NpgsqlCommand", "set_CommandText")),
                    Exact(new ExtractMicrosoftSqlServerQueries(), ("System.Data.SqlClient.SqlCommand", ".ctor"), ("System.Data.SqlClient.SqlCommand", "set_CommandText"), ("Microsoft.Data.SqlClient.SqlCommand", ".ctor"), ("Microsoft.Data.SqlClient.SqlCommand", "set_CommandText")),
                    Exact(new ExtractEDBPostgresQueries(), ("EnterpriseDB.EDBClient.EDBCommand", ".ctor"), ("EnterpriseDB.EDBClient.EDBCommand", "set_CommandText")),
                    Exact(new ExtractOracleQueries(), ("Oracle.DataAccess.Client.OracleCommand", ".ctor"), ("Oracle.DataAccess.Client.OracleCommand", "set_CommandText")),

                    Exact(new ExtractElasticSearchQueries(), ("Elasticsearch.Net.Connection.HttpConnection", "GetSync"), ("Elasticsearch.Net.Connection.HttpConnection", "PostSync"), ("Elasticsearch.Net.Connection.HttpConnection", "PutSync"), ("Elasticsearch.Net.Connection.HttpConnection", "HeadSync"), ("Elasticsearch.Net.Connection.HttpConnection", "DeleteSync"), ("Elasticsearch.Net.HttpConnection", "CreateHttpWebRequest"), ("Elasticsearch.Net.HttpConnection", "CreateHttpRequestMessage"), ("Elasticsearch.Net.HttpWebRequestConnection", "CreateHttpWebRequest")),
                    ExactWithArgumentsAndInstance(new ExtractServiceStackRedisQueries(), ("ServiceStack.Redis.RedisNativeClient", "SendCommand")),
                    Classes(new ExtractStackExchangeRedisQueries(), "StackExchange.Redis.RedisDatabase"),
                    ClassesWithPrefix(new ExtractDruidQueries(), "Elrolix.Druid4Net.Requester"),

                    Exact(new ExtractHttpExternalCalls(), ("System.Net.HttpWebRequest", "GetResponse")),
                    Exact(new ExtractHttpClientExternalCalls(_logger), (HttpDetails.WellKnownHttpRelatedNames.HttpClientClassName, HttpDetails.WellKnownHttpRelatedNames.HttpClientPrepareRequestMessageMethodName), ("System.Net.Http.HttpRequestMessage", "InitializeValues")),
                },

//Group 3 - Library Ids & things that need to be done between categories
                new List<ITraceTransformer>
                {
                    StandardTransformerRouting.KnownLibraries(new MarkKnownLibraries()),
                    StandardTransformerRouting.AsyncMoveNext(new RenameMoveNextFrames()),
                    StandardTransformerRouting.DotNetSystem(new DotNet()),
                    StandardTransformerRouting.AspNetSystemFrames(new Mindscape.Elrolix.Agent.Transformers.AspNet.ReplaceSystemFrames()),
                    StandardTransformerRouting.OwinSystemFrames(new Mindscape.Elrolix.Agent.Transformers.Owin.ReplaceSystemFrames()),
                    StandardTransformerRouting.KestrelSystemFrames(new ReplaceAspNetCoreKestrelSystemFrames()),
                    StandardTransformerRouting.IisSystemFrames(new ReplaceAspNetCoreIISSystemFrames()),
                },

// Group 4 - Removal of frames
                new List<ITraceTransformer>
                {
                    new CleanRedisFactoryFrames(),
                    StandardTransformerRouting.ElrolixCalls(new CleanElrolix4NetCalls()),
                    StandardTransformerRouting.DatabaseCalls(new CleanDatabaseFrames()),
                    StandardTransformerRouting.AspNetInspectionCalls(new RemoveAspNetInspectionFrames()),
                    StandardTransformerRouting.AspNetCoreInspectionCalls(new RemoveAspNetCoreInspectionFrames()),
                    StandardTransformerRouting.OwinCalls(new CleanOwinFrames()),
                    StandardTransformerRouting.HttpExternalCalls(new CleanHttpExternalCalls()),
                    StandardTransformerRouting.ElasticSearchCalls(new CleanKnownLibraryFrames()),
                    StandardTransformerRouting.AspNetCoreViewRenderingCalls(new CleanAspNetCoreViewRenderingCalls()),
                    StandardTransformerRouting.AsyncStateMachineCalls(new CleanAsyncStateMachine()),
                    StandardTransformerRouting.SystemCalls(new CleanSystemFrames()),

                    StandardTransformerRouting.ThreadCorrelationCalls(new CleanThreadCorrelationCalls()),
                },

// Group 5 - Everything else
                new List<ITraceTransformer>
                {
                    new CollapseAsyncMoveNextContinuations(),

                    new AddAspNetFillerFrames(),
                    new TerminatedThreadDurationFiller(),
                    new ThreadSleepDurationFiller(),

                    StandardTransformerRouting.MiddlewareInvocations(new NameMiddlewareInvocations()),

                    new Mindscape.Elrolix.Agent.Transformers.Aggregation.CombineRepeatingMethodCalls()
                },
            };
        }

        /// <summary>
        /// Each tuple pairs a CLR type name with a method name, as in ("System.Web.HttpRuntime",
        /// "FinishPipelineRequest"). Because calls is a params array, any number of pairs can be
        /// listed, and with none an empty array reaches ForExactCalls. Constructors appear under
        /// the name ".ctor" and property setters under "set_" names.
        /// </summary>
        private static ITraceTransformer Exact(ITraceTransformer transformer, params (string clrName, string methodName)[] calls)
        {
            return RoutedTraceTransformer.ForExactCalls(transformer, calls);
        }

        /// <summary>
        /// Registers whole types by full name, with no method named. In this file it serves the
        /// ASP.NET Core HostingApplication and StackExchange.Redis.RedisDatabase.
        /// </summary>
        private static ITraceTransformer Classes(ITraceTransformer transformer, params string[] classNames)
        {
            return RoutedTraceTransformer.ForClasses(transformer, classNames);
        }

        /// <summary>
        /// Takes name prefixes, not full names. The only use here is "Elrolix.Druid4Net.Requester",
        /// for ExtractDruidQueries.
        /// </summary>
        private static ITraceTransformer ClassesWithPrefix(ITraceTransformer transformer, params string[] classPrefixes)
        {
            return RoutedTraceTransformer.ForClassPrefixes(transformer, classPrefixes);
        }

        /// <summary>
        /// Takes the same (type, method) tuples as Exact but forwards them to
        /// ForExactCallsRequiringArgumentsAndInstance. In this file only ServiceStack's
        /// RedisNativeClient.SendCommand uses it.
        /// </summary>
        private static ITraceTransformer ExactWithArgumentsAndInstance(ITraceTransformer transformer, params (string clrName, string methodName)[] calls)
        {
            return RoutedTraceTransformer.ForExactCallsRequiringArgumentsAndInstance(transformer, calls);
        }

        /// <summary>
        /// Takes bare method names with no type, as in "StatusCanHaveBody" and "ToStatusBytes", and
        /// also the WellKnownHttpRelatedNames constants used for ASP.NET Core HTTP details.
        /// </summary>
        private static ITraceTransformer Methods(ITraceTransformer transformer, params string[] methodNames)
        {
            return RoutedTraceTransformer.ForMethods(transformer, methodNames);
        }

        /// <summary>
        /// Builds eleven filters in a fixed order. Only two need outside input: the duration limit
        /// and, for EnsureFrequencyFilter, _logger.
        /// </summary>
        private void InitializePostProcessingFilters(int maximumTraceDurationMicroseconds)
        {
            // Replaces any earlier list. Filters are stored in the order they are listed, from
            // MinimumDurationFilter first to EnsureFrequencyFilter last.
            _postProcessingFilters = new List<Filters.IBundleFilter>
            {
                new Filters.MinimumDurationFilter(maximumTraceDurationMicroseconds),
                new Filters.ThreadIdleLoopFilter(),
                new Filters.RedundantInformationFilter(),
                new Filters.SnowWhiteFilter(),
                new Filters.StaticResourceWebFilter(),
                new Filters.NoUserMethodsFilter(),
                new Filters.AspNetOnlyFilter(),
                new Filters.InvalidCallFilter(),
                new Filters.EmptyThreadFilter(),
                new Filters.ReparentOverlappingFrames(),
                new Filters.EnsureFrequencyFilter(_logger),
            };
        }

        /// <summary>
        /// Returns true for exactly eight ProcessType values, written as one C# "is A or B"
        /// pattern, and false for every other value. For example, a bundle with
        /// ProcessType.AspNetCore gives true, while any value not listed gives false. bundle is
        /// dereferenced without a check.
        /// </summary>
        public bool Handles(DetailsBundle bundle)
        {
            return bundle.ProcessType is ProcessType.Console or
                ProcessType.AspNet or
                ProcessType.AspNetCore or
                ProcessType.WinForms or
                ProcessType.Xamarin or
                ProcessType.WPF or
                ProcessType.NetCoreBackgroundService or
                ProcessType.AspNetCoreMinimalApi;
        }

        /// <summary>
        /// Returns the field itself, not a copy, so a caller that adds to or removes from a group
        /// changes the pipeline that every later caller sees.
        /// </summary>
        public List<ITraceTransformer>[] PostProcessingTransformers => _postProcessingTransformerGroups;
        /// <summary>
        /// A fixed value of 2 that does not depend on the constructor arguments or on the five
        /// groups built above.
        /// </summary>
        public int OperationClassificationTransformerGroupCount => 2;
        /// <summary>
        /// Returns the shared list from the field initializer, which holds InboundHttpRequestFilter
        /// alone.
        /// </summary>
        public List<Filters.IBundleFilter> OperationClassificationFilters => _operationClassificationFilters;
        /// <summary>
        /// Is null only if InitializePostProcessingFilters has not run, which cannot happen once
        /// construction has finished.
        /// </summary>
        public List<Filters.IBundleFilter> PostProcessingFilters => _postProcessingFilters;

        // Thread correlation only needs tail-call collapsing and correlation detection.
        // The full pipeline (HTTP details, duration, library tagging, etc.) runs in postprocessing.
        private readonly List<ITraceTransformer>[] _threadCorrelationTransformerGroups = new[]
        {
            // Group 1: Collapse tail calls + clean unwanted system state machines
            new List<ITraceTransformer>
            {
                // Runs in the first thread-correlation group, ahead of the tail-call collapsing
                // that uses the ThreadDetectionKnownActionableMethods set.
                new ReparentEntryPointTailCalls(),
                new CombineKnowTailCalls(CombineKnowTailCalls.ThreadDetectionKnownActionableMethods),
                new CleanUnwantedSystemStateMachines(),
            },
            // Group 2: Correlation detection
            new List<ITraceTransformer>
            {
                new AsyncStateCorrelation(),
                new ThreadStartExitCorrelation(),
                new ThreadPoolQueueUserWorkItemExitCorrelation(),
                new TaskRunExitCorrelation(),
                new TaskStartExitCorrelation(),
                new DotNetFrameworkTaskContinuationExitCorrelation(),
                new DotNetCoreTaskContinuationExitCorrelation(),
                new ThreadingTimerExitCorrelation(),
                new ConfigureAwaitFalseExitCorrelation(),
                new TaskContinuationRunEntryCorrelation(),
                new TimerQueueCallbackEntryCorrelation(),
                new ExecutionContextRunInternalEntryCorrelation(),
                new ThreadHelperThreadStartEntryCorrelation(),
                new ThreadPoolWorkQueueDispatchEntryCorrelation(),
                new CorrelateElrolix4NetCalls(),
                new DeterminePrimaryRequestThread(),
            },
            // Group 3: Clean internal transformer calls — must run after all other transformers
            new List<ITraceTransformer>
            {
                new CleanUpJunkExceptionsCount(),
                new CleanElrolix4NetCalls(),
                new CleanThreadCorrelationCalls(),
            },
        };

        /// <summary>
        /// Thread correlation runs its own three groups, separate from the five postprocessing
        /// groups. CleanElrolix4NetCalls and CleanThreadCorrelationCalls appear in both sets.
        /// </summary>
        public List<ITraceTransformer>[] ThreadCorrelationTransformers => _threadCorrelationTransformerGroups;

        /// <summary>
        /// A field initializer, so it exists before the constructor body runs and does not depend
        /// on the logger or the duration limit.
        /// </summary>
        private readonly List<Filters.IBundleFilter> _threadCorrelationFilters = new List<Filters.IBundleFilter>
        {
            new Filters.GhostFilter()
        };

        /// <summary>
        /// Returns the same single-element list on every call, holding only GhostFilter. It is
        /// separate from both the post-processing filters and the operation-classification filters.
        /// </summary>
        public List<Filters.IBundleFilter> ThreadCorrelationFilters => _threadCorrelationFilters;
    }
}
