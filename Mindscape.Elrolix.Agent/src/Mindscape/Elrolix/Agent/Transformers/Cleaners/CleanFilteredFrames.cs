/*
 * Removes profiler- and sampler-sourced frames whose class or method matches a built-in prefix
 * list or the per-API-key agent settings. Handles admits only Profiler and Sampler calls.
 * Transform then checks the fixed class prefixes, then the user-defined '+'/'-' rules, then the
 * live blacklist, and the first rule that decides stops the search. Settings come from the
 * injected store keyed by the trace's ApiKey, so results can differ between traces with different
 * keys.
 */
using System.Collections.Generic;
using Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Model;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class CleanFilteredFrames : ITraceTransformer
    {
        /// <summary>
        /// Prefixes matched against the class name only; a hit removes the frame before any user
        /// settings are read, so a user '+' rule cannot keep a class listed here. Entries are not
        /// ordered, and any single match is enough.
        /// </summary>
        private static readonly string[] ProfilerFilteredClasses = new[]
        {
            "AsyncEnumerator",
            "AnonymousClosure_",
            "ElrolixManagedProfilerHelper",
            "<",
            "_",
            "???.",
            "Microsoft.",
            "System.",
            "Roslyn.",
            // Frameworks
            "Owin.",
            "ActiveSharp.",
            "AjaxControlToolkit.",
            "Antlr.",
            "ApplicationInsights.OwinExtensions.",
            "AsyncIterator`1+",
            "AttributeRouting.",
            "Autofac.",
            "AutoMapper.",
            "Amazon.",
            "BCrypt.Net.",
            "Bogus.",
            "Cassette.",
            "Castle.",
            "Cefsharp.",
            "ChargifyNET.",
            "ChunkedEncodingReadStream",
            "Common.Logging.",
            "ContentLengthReadStream",
            "Dapper.",
            "Devart.Data.",
            "DevExpress.",
            "dotless.Core.",
            "Dynamitey.",
            "Elastic.",
            "ElasticSearch.",
            "Elasticsearch.",
            "EntityFramework.",
            "EDBTypes.",
            "EnterpriseDB.EDBClient.",
            "Enyim.",
            "Examine.",
            "FluentValidation.",
            "Funq.Container.",
            "Glimpse.",
            "Google.Apis.",
            "Hangfire.",
            "HandlebarsDotNet.",
            "HtmlAgilityPack.",
            "HtmlParserSharp.",
            "HttpContentReadStream",
            "ICSharpCode.",
            "IdentityModel.",
            "Iesi.",
            "Internal.",
            "Irony.Parsing.",
            "Ionic.Zlib.",
            "iTextSharp.",
            "Jil.",
            "Jurassic.",
            "Kendo.Mvc.",
            "LinqKit.",
            "log4net.",
            "Lucene.Net.",
            "MaxMind.Db.",
            "MaxMind.GeoIP2.",
            "MessagePack.",
            "Microsoft.EntityFrameworkCore.",
            "Mindscape.LightSpeed.",
            "Mindscape.Elrolix4Net.",
            "MongoDB.",
            "Mono.",
            "MS.Internal.",
            "MsgPack.",
            "Mustache.",
            "MySql.Data.",
            "MySqlConnector.",
            "N2.",
            "Nest.",
            "Newtonsoft.Json.",
            "Ninject.",
            "NHibernate.",
            "NLog.",
            "NodaTime.",
            "Npgsql.",
            "NpgsqlTypes.",
            "NuGet",
            "NUglify.",
            "Oracle.DataAccess.",
            "OracleInternal.",
            "Org.BouncyCastle.",
            "Pipelines.Sockets.Unofficial.",
            "Polly.",
            "Pomelo.",
            "PostSharp.",
            "Protobuf.",
            "PurifyNet.",
            "Purify.",
            "Quartz.",
            "RabbitMQ.",
            "Remotion.",
            "RestSharp.",
            "SD.LLBLGen.",
            "Serialize.Linq.",
            "Serilog.",
            "ServiceStack.",
            "Sigil.",
            "SimpleAuthentication.",
            "SimpleInjector.",
            "SimpleJson.",
            "Sitecore.",
            "SolrNet.",
            "SQLitePCL.",
            "StackExchange.",
            "StackifyHttpTracer.",
            "StatsdClient.",
            "StructureMap.",
            "Swashbuckle.",
            "Telerik.",
            "ThirdParty.",
            "TinyIoC.",
            "umbraco.",
            "Umbraco.",
            "Unity.",
            "Validation.Requires",
            "WebActivator.",
            "WebActivatorEx.",
            "WebGrease.",
            "WebMatrix.",
            "zlib."
        };

        /// <summary>
        /// May be null; Transform then applies only the fixed prefixes.
        /// </summary>
        private readonly IAgentSettingsStore _agentSettingsStore;

        public CleanFilteredFrames(IAgentSettingsStore agentSettingsStore)
        {
            _agentSettingsStore = agentSettingsStore;
        }

        public bool Handles(MethodPair method)
        {
            // Calls from any other source, such as hooks or the CLR host, are never filtered by
            // this transformer.
            if (method.Call.Source != MethodCallSource.Profiler && method.Call.Source != MethodCallSource.Sampler)
            {
                return false;
            }

            return true;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            foreach (var filteredClass in ProfilerFilteredClasses)
            {
                // Matching uses ClassName, not FullName, so method names never reach this list.
                if (method.MethodInfo.ClassName.FastStartsWith(filteredClass))
                {
                    context.Trace.Remove(method.Call);
                    return;
                }
            }

            // With no store, or no settings for this key, the frame stays once it has passed the
            // fixed prefixes.
            var agentSettings = _agentSettingsStore?.GetConfigurationByApiKey(context.Trace.ApiKey);
            if (agentSettings == null)
            {
                return;
            }

            // Each entry is a sign character followed by a FullName prefix. For example,
            // "-MyApp.Data." removes MyApp.Data.Repo.Get, while "+MyApp.Data.Repo" keeps it. The
            // first matching entry in list order wins, so narrower '+' entries must come before
            // broader '-' ones.
            foreach (var blacklistedMethod in agentSettings.UserDefinedBlacklist)
            {
                if (method.MethodInfo.FullName.FastStartsWith(blacklistedMethod.Substring(1)))
                {
                    // A keep rule returns before the live blacklist is consulted, so it overrides
                    // a live entry for the same method.
                    if (blacklistedMethod[0] == '+')
                    {
                        return;
                    }

                    // An entry that starts with neither sign is passed over even when its prefix
                    // matches, and the loop moves on.
                    if (blacklistedMethod[0] == '-')
                    {
                        context.Trace.Remove(method.Call);
                        return;
                    }
                }
            }

            // Live entries need an exact FullName match and count only while Enabled; a disabled
            // entry is skipped, not treated as a keep.
            foreach (var method_ in agentSettings.LiveBlacklists)
            {
                if (method_.Enabled && method.MethodInfo.FullName == method_.ClassMethodName)
                {
                    context.Trace.Remove(method.Call);
                    return;
                }
            }
        }
    }
}
