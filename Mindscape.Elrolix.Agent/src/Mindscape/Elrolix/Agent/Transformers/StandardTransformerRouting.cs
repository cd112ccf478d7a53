/*
 * Builds the agent's standard routed trace transformers. Each factory takes an ITraceTransformer
 * and hands it to one of RoutedTraceTransformer's builders together with a fixed set of routes, so
 * callers get the same transformer tied to a known group of frames. Routes are given as exact
 * class names, class-name prefixes, method names, method-name suffixes or exact class and method
 * pairs. Some of these lists are shared from CombineKnowTailCalls, RemoveKnownOverloadedCalls,
 * CleanDatabaseFrames and WellKnownHttpRelatedNames. The class holds no state of its own.
 */
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;
using Mindscape.Elrolix.Agent.Transformers.Cleaners;

namespace Mindscape.Elrolix.Agent.Transformers;

internal static class StandardTransformerRouting
{
  /// <summary>
  /// Reuses the pair list from CombineKnowTailCalls, so changing which calls that class treats as
  /// actionable changes this routing too.
  /// </summary>
  internal static ITraceTransformer PostProcessingTailCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForExactCalls(
      transformer,
      CombineKnowTailCalls.PostProcessingKnownActionableCalls);
  }

  /// <summary>
  /// The pair list comes from RemoveKnownOverloadedCalls, which keeps this routing in step with
  /// that cleaner.
  /// </summary>
  internal static ITraceTransformer KnownOverloadedCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForExactCalls(
      transformer,
      RemoveKnownOverloadedCalls.ActionableCalls);
  }

  /// <summary>
  /// Mixes exact class routes with namespace prefix routes in a single ForRoutes call. The
  /// Swashbuckle entry is the only prefix here without a trailing dot.
  /// </summary>
  internal static ITraceTransformer KnownLibraries(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForRoutes(
      transformer,
      false,
      TraceTransformerRoute.Class("Amazon.Runtime.AmazonWebServiceClient"),
      TraceTransformerRoute.Class("Ardalis.ListStartupServices.ShowAllServicesMiddleware"),
      TraceTransformerRoute.Class("Castle.Windsor.WindsorContainer"),
      TraceTransformerRoute.Class("Castle.MicroKernel.DefaultKernel"),
      TraceTransformerRoute.Class("Dapper.SqlMapper"),
      TraceTransformerRoute.Class("Jil.JSON"),
      TraceTransformerRoute.Class("Mindscape.LightSpeed.UnitOfWork"),
      TraceTransformerRoute.Class("Mindscape.LightSpeed.Linq.LinqQueryProvider"),
      TraceTransformerRoute.Class("Nest.ElasticClient"),
      TraceTransformerRoute.Class("Newtonsoft.Json.Linq.JObject"),
      TraceTransformerRoute.Class("Newtonsoft.Json.Linq.JArray"),
      TraceTransformerRoute.Class("Newtonsoft.Json.JsonConvert"),
      TraceTransformerRoute.ClassPrefix("DeviceDetectorNET."),
      TraceTransformerRoute.ClassPrefix("EFCore."),
      TraceTransformerRoute.ClassPrefix("FluentResults."),
      TraceTransformerRoute.ClassPrefix("Google.GenAI."),
      TraceTransformerRoute.ClassPrefix("Lucene.Net."),
      TraceTransformerRoute.ClassPrefix("Markdig."),
      TraceTransformerRoute.ClassPrefix("Microsoft.EntityFrameworkCore."),
      TraceTransformerRoute.ClassPrefix("ModelContextProtocol."),
      TraceTransformerRoute.ClassPrefix("MySqlConnector."),
      TraceTransformerRoute.ClassPrefix("Pgvector."),
      TraceTransformerRoute.ClassPrefix("Elrolix.Druid4Net."),
      TraceTransformerRoute.ClassPrefix("Elrolix.Druid.Common."),
      TraceTransformerRoute.ClassPrefix("StackExchange."),
      TraceTransformerRoute.ClassPrefix("Swashbuckle.AspNetCore.Swagger"));
  }

  /// <summary>
  /// Matches by method name alone, so a MoveNext on any class is routed. This and
  /// MiddlewareInvocations are the only ForRoutes callers here that pass true.
  /// </summary>
  internal static ITraceTransformer AsyncMoveNext(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForRoutes(
      transformer,
      true,
      TraceTransformerRoute.Method("MoveNext"));
  }

  /// <summary>
  /// Both Invoke and InvokeAsync are listed because ASP.NET Core middleware may expose either name.
  /// Matching is by method name, whatever the class.
  /// </summary>
  internal static ITraceTransformer MiddlewareInvocations(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForRoutes(
      transformer,
      true,
      TraceTransformerRoute.Method("Invoke"),
      TraceTransformerRoute.Method("InvokeAsync"));
  }

  /// <summary>
  /// The StartupHook route names a class with no namespace, unlike the prefix route beside it.
  /// </summary>
  internal static ITraceTransformer AutomaticRequestInfrastructure(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForRoutes(
      transformer,
      false,
      TraceTransformerRoute.Class("StartupHook"),
      TraceTransformerRoute.ClassPrefix("Elrolix.Apm.StartupHook."),
      TraceTransformerRoute.Class("Mindscape.Elrolix4Net.BackgroundScopeBridge"));
  }

  /// <summary>
  /// Selects methods by the end of their names, using the :[AsyncStateMachine] marker, rather than
  /// by class.
  /// </summary>
  internal static ITraceTransformer AsyncStateMachineCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForMethodSuffixes(
      transformer,
      ":[AsyncStateMachine]");
  }

  /// <summary>
  /// Uses the same two prefixes as SystemCalls, listed in the opposite order.
  /// </summary>
  internal static ITraceTransformer DotNetSystem(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClassPrefixes(
      transformer,
      "System.",
      "Microsoft.AspNetCore.");
  }

  /// <summary>
  /// A single exact class and method pair, so PipelineRuntime's other methods are not part of this
  /// route set.
  /// </summary>
  internal static ITraceTransformer AspNetSystemFrames(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForExactCalls(
      transformer,
      ("System.Web.Hosting.PipelineRuntime", "ProcessRequestNotification"));
  }

  /// <summary>
  /// Like AspNetSystemFrames, this names one exact class and method pair, here for the OWIN
  /// HttpListener host.
  /// </summary>
  internal static ITraceTransformer OwinSystemFrames(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForExactCalls(
      transformer,
      ("Microsoft.Owin.Host.HttpListener.OwinHttpListener", "StartProcessingRequest"));
  }

  /// <summary>
  /// Lists HostingApplication under both its Internal and its public namespace. ResetTimeout is a
  /// method-name route mixed in among the class routes.
  /// </summary>
  internal static ITraceTransformer KestrelSystemFrames(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForRoutes(
      transformer,
      false,
      TraceTransformerRoute.Class("Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Infrastructure.LoggingThreadPool"),
      TraceTransformerRoute.Class("Microsoft.AspNetCore.Hosting.Internal.HostingApplication"),
      TraceTransformerRoute.Class("Microsoft.AspNetCore.Hosting.HostingApplication"),
      TraceTransformerRoute.Method("ResetTimeout"));
  }

  /// <summary>
  /// The generic context type is written in CLR form, with the backtick arity `1 that a generic
  /// type definition's name carries.
  /// </summary>
  internal static ITraceTransformer IisSystemFrames(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClasses(
      transformer,
      "Microsoft.AspNetCore.Server.IIS.Core.IISHttpServer",
      "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext",
      "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContextOfT`1");
  }

  /// <summary>
  /// The Mindscape.Elrolix4Net. prefix also covers BackgroundScopeBridge, which
  /// AutomaticRequestInfrastructure routes by its exact name.
  /// </summary>
  internal static ITraceTransformer ElrolixCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClassPrefixes(
      transformer,
      "Mindscape.Elrolix4Net.");
  }

  /// <summary>
  /// The class list comes from CleanDatabaseFrames, which keeps this routing aligned with the
  /// classes that cleaner uses.
  /// </summary>
  internal static ITraceTransformer DatabaseCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClasses(
      transformer,
      CleanDatabaseFrames.DatabaseClassNames);
  }

  /// <summary>
  /// The System.Web. prefix also takes in PipelineRuntime, which AspNetSystemFrames routes by an
  /// exact pair.
  /// </summary>
  internal static ITraceTransformer AspNetInspectionCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClassPrefixes(
      transformer,
      "System.Web.");
  }

  /// <summary>
  /// Combines Kestrel and IIS internal namespaces as prefixes with three exact classes.
  /// HostingApplication appears here only under its Internal namespace, whereas KestrelSystemFrames
  /// lists both namespaces.
  /// </summary>
  internal static ITraceTransformer AspNetCoreInspectionCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForRoutes(
      transformer,
      false,
      TraceTransformerRoute.ClassPrefix("Microsoft.AspNetCore.Server.Kestrel.Internal.Http."),
      TraceTransformerRoute.ClassPrefix("Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http."),
      TraceTransformerRoute.ClassPrefix("Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Infrastructure."),
      TraceTransformerRoute.ClassPrefix("Microsoft.AspNetCore.Server.IIS.Core."),
      TraceTransformerRoute.Class("Microsoft.AspNetCore.Hosting.Internal.HostingApplication"),
      TraceTransformerRoute.Class("Microsoft.AspNetCore.Http.HostString"),
      TraceTransformerRoute.Class("Microsoft.AspNetCore.Mvc.Infrastructure.ControllerActionInvoker"));
  }

  /// <summary>
  /// Covers every class under Microsoft.Owin., including the OwinHttpListener named in
  /// OwinSystemFrames.
  /// </summary>
  internal static ITraceTransformer OwinCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClassPrefixes(
      transformer,
      "Microsoft.Owin.");
  }

  /// <summary>
  /// The HttpClient name comes from WellKnownHttpRelatedNames, while the other three names are
  /// literals. Both the HttpWebRequest path and the HttpClient path are therefore routed together.
  /// </summary>
  internal static ITraceTransformer HttpExternalCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClasses(
      transformer,
      "System.Net.HttpRequestCreator",
      "System.Net.HttpWebRequest",
      WellKnownHttpRelatedNames.HttpClientClassName,
      "System.Net.Http.HttpRequestMessage");
  }

  /// <summary>
  /// Elasticsearch.Net. is handled separately from Nest.ElasticClient, which KnownLibraries routes
  /// as an exact class.
  /// </summary>
  internal static ITraceTransformer ElasticSearchCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClassPrefixes(
      transformer,
      "Elasticsearch.Net.");
  }

  /// <summary>
  /// Routes a single MVC view buffer class by its exact name.
  /// </summary>
  internal static ITraceTransformer AspNetCoreViewRenderingCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClasses(
      transformer,
      "Microsoft.AspNetCore.Mvc.ViewFeatures.Buffers.PagedBufferedTextWriter");
  }

  internal static ITraceTransformer SystemCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClassPrefixes(
      transformer,
      "Microsoft.AspNetCore.",
      "System.");
  }

  /// <summary>
  /// Narrower than SystemCalls. It takes only the threading and compiler-services namespaces, and
  /// both of them also start with System.
  /// </summary>
  internal static ITraceTransformer ThreadCorrelationCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClassPrefixes(
      transformer,
      "System.Threading.",
      "System.Runtime.CompilerServices.");
  }

  /// <summary>
  /// The prefix here is a class-name fragment rather than a namespace ending in a dot.
  /// </summary>
  internal static ITraceTransformer ClosureCalls(ITraceTransformer transformer)
  {
    return RoutedTraceTransformer.ForClassPrefixes(
      transformer,
      "c__DisplayClass");
  }
}
