/*
 * Serves read-only views and a few actions on the asynchronous correlation state through debug
 * URIs. Each nested class is an IDebugModule that pairs a path test in Handles with a Handle
 * method, which reads snapshots from context.AsyncCorrelationManager and returns a string, mostly
 * indented JSON. Some modules list or describe flows and fragments, some render a logical flow
 * through ParsedFrameWriter, and one runs the correlation solver with an explainer. Others write a
 * compressed flow package to disk or switch debug data flags on the injected transmitter. Modules
 * that take an identifier from the path cut it off at a fixed offset, so Handle relies on Handles
 * having matched first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;
using Newtonsoft.Json;

namespace Mindscape.Elrolix.Agent.Services.DebugModules
{
    public class ThreadCorrelationDebugModules
    {
        public class ListCurrentExecutionFlows : IDebugModule
        {
            public bool Handles(Uri uri)
            {
                // The path is lowercased before the exact comparison, so "/Correlation/V2/Flows"
                // also matches; query strings are not part of AbsolutePath and do not affect the
                // match.
                return uri.AbsolutePath.ToLowerInvariant() == "/correlation/v2/flows";
            }

            /// <summary>
            /// Builds one summary per flow in the current snapshot. Each fragment becomes a single
            /// text line holding its key and call count.
            /// </summary>
            public string Handle(Uri uri, DebugContext context)
            {
                var result = new List<ExecutionFlowDetails>();
                // An InvalidOperationException from reading the snapshot or its fragments is
                // caught. The caller then gets the exception text instead of JSON.
                try
                {
                    foreach (var flow in context.AsyncCorrelationManager.GetCurrentExecutionFlowsSnapshot())
                    {
                        result.Add(new ExecutionFlowDetails
                        {
                            Id = flow.Id,
                            CreatedAt = flow.CreatedAt,
                            HasOrigin = flow.Origin != null,
                            Fragments = flow.Fragments.Select(f => $"{f.Key} ({f.Trace.Calls.Count} calls)").ToList(),
                            Completed = flow.Completed
                        });
                    }

                    return JsonConvert.SerializeObject(value: result, formatting: Formatting.Indented);
                }
                catch (InvalidOperationException e)
                {
                    return e.ToString();
                }
            }

            /// <summary>
            /// Serialized shape of one flow summary. HasOrigin only records whether an origin
            /// exists, not which fragment it is.
            /// </summary>
            internal class ExecutionFlowDetails
            {
                public string Id { get; set; }
                public DateTime CreatedAt { get; set; }
                public bool HasOrigin { get; set; }
                public List<string> Fragments { get; set; }
                public bool Completed { get; set; }
            }
        }

        public class ListCurrentFragments : IDebugModule
        {
            public bool Handles(Uri uri)
            {
                // Exact match after lowercasing, so it does not overlap with the
                // "/correlation/v2/fragments/parse" prefix handled by
                // ParseAllCorrelationFragments.
                return uri.AbsolutePath.ToLowerInvariant() == "/correlation/v2/fragments";
            }

            public string Handle(Uri uri, DebugContext context)
            {
                var result = new List<string>();
                try
                {
                    foreach (var fragment in context.AsyncCorrelationManager.GetFragmentsSnapshot())
                    {
                        // The markers are empty when a flag is false, which leaves a trailing
                        // space after the call count. A fragment with both flags ends in
                        // "(entrypoint)(inlined)".
                        string entrypointInfo = fragment.ContainsEntrypoint ? "(entrypoint)" : string.Empty;
                        string inlinedInfo = fragment.Inlined ? "(inlined)" : string.Empty;
                        result.Add($"{fragment.Key} ({fragment.Trace.Calls.Count} calls) {entrypointInfo}{inlinedInfo}");
                    }

                    return JsonConvert.SerializeObject(value: result, formatting: Formatting.Indented);
                }
                catch (InvalidOperationException e)
                {
                    return e.ToString();
                }
            }
        }

        public class GetExecutionFlow : IDebugModule
        {
            public bool Handles(Uri uri)
            {
                // Prefix match, so everything after "get/" is treated as the flow id, including
                // any further slashes.
                return uri.AbsolutePath.ToLowerInvariant().StartsWith("/correlation/v2/flow/get/");
            }

            public string Handle(Uri uri, DebugContext context)
            {
                // Offset 25 is the length of "/correlation/v2/flow/get/". The cut is taken from
                // the original, not lowercased, path, so the id keeps its case. The comparison
                // with f.Id below is case-sensitive.
                string flowId = uri.AbsolutePath.Substring(startIndex: 25);
                // SingleOrDefault returns null when no flow has this id. It throws if more than
                // one does, and this method has no catch.
                var flow = context.AsyncCorrelationManager.GetCurrentExecutionFlowsSnapshot()
                                  .SingleOrDefault(predicate: f => f.Id == flowId);

                if (flow == null) return "Flow not found";

                var response = new ExecutionFlowExtendedDetails
                {
                    Id = flow.Id,
                    CreatedAt = flow.CreatedAt,
                    HasOrigin = flow.Origin != null,
                    Completed = flow.Completed
                };

                foreach (var fragment in flow.Fragments)
                {
                    response.Fragments.Add(new FragmentDetails
                    {
                        Key = fragment.Key,
                        Calls = fragment.Trace.Calls.Count,
                        IsOrigin = flow.Origin == fragment,
                        ContainsEntrypoint = fragment.ContainsEntrypoint,
                        IsInlined = fragment.Inlined
                    });
                }

                return JsonConvert.SerializeObject(value: response, formatting: Formatting.Indented);
            }

            internal class FragmentDetails
            {
                public string Key { get; set; }
                public long Calls { get; set; }
                public bool IsOrigin { get; set; }
                public bool ContainsEntrypoint { get; set; }
                public bool IsInlined { get; set; }
            }

            internal class ExecutionFlowExtendedDetails
            {
                /// <summary>
                /// The fragment list is created here because Handle adds to it without assigning
                /// it.
                /// </summary>
                public ExecutionFlowExtendedDetails()
                {
                    Fragments = new List<FragmentDetails>();
                }

                public string Id { get; set; }
                public DateTime CreatedAt { get; set; }
                public bool HasOrigin { get; set; }
                public List<long> CorrelationIds { get; set; }
                public List<FragmentDetails> Fragments { get; set; }
                public bool Completed { get; set; }
            }
        }

        public class ParseExecutionFlow : IDebugModule
        {
            public bool Handles(Uri uri)
            {
                return uri.AbsolutePath.ToLowerInvariant().StartsWith("/correlation/v2/flow/parse/");
            }

            public string Handle(Uri uri, DebugContext context)
            {
                // Offset 27 is the length of "/correlation/v2/flow/parse/". For example,
                // "/correlation/v2/flow/parse/abc" yields "abc".
                string flowId = uri.AbsolutePath.Substring(startIndex: 27);
                var flow = context.AsyncCorrelationManager.GetCurrentExecutionFlowsSnapshot()
                                  .SingleOrDefault(predicate: f => f.Id == flowId);
                
                if (flow == null) return "Flow not found";
                
                var result = new List<ParsedFragmentDetails>();
                
                // Any query containing this text switches on code execution output, whatever its
                // value. The test is case-sensitive, so "?IncludeCodeExecution" does not enable
                // it.
                bool includeCode = uri.Query.Contains("includeCodeExecution");

                // Each fragment of the flow is rendered separately, in the order the flow lists
                // them, and keyed by fragment key.
                foreach (var fragment in flow.Fragments)
                {
                    var fragmentDetails = new ParsedFragmentDetails
                    {
                        Key = fragment.Key,
                    };

                    fragmentDetails.LogicalFlow.AddRange(ParsedFrameWriter.GetParsedLogicalFlow(fragment, includeCode));

                    result.Add(fragmentDetails);
                }   

                return JsonConvert.SerializeObject(value: result, formatting: Formatting.Indented);
            }

            internal class ParsedFragmentDetails
            {
                public ParsedFragmentDetails()
                {
                    LogicalFlow = new List<string>();
                }

                public string Key { get; set; }

                public List<string> LogicalFlow { get; set; }
            }
        }

        public class ParseCorrelationFragment : IDebugModule
        {
            public bool Handles(Uri uri)
            {
                return uri.AbsolutePath.ToLowerInvariant().StartsWith("/correlation/v2/fragment/parse/");
            }

            public string Handle(Uri uri, DebugContext context)
            {
                // Offset 31 is the length of "/correlation/v2/fragment/parse/". The remaining text
                // is compared case-sensitively with fragment keys.
                string fragmentId = uri.AbsolutePath.Substring(startIndex: 31);
                var fragment = context.AsyncCorrelationManager.GetFragmentsSnapshot()
                                  .SingleOrDefault(predicate: f => f.Key == fragmentId);
                
                if (fragment == null) return "Fragment not found";
                
                var result = new List<string>();

                bool includeCode = uri.Query.Contains("includeCodeExecution");

                result.AddRange(ParsedFrameWriter.GetParsedLogicalFlow(fragment, includeCode));

                return JsonConvert.SerializeObject(value: result, formatting: Formatting.Indented);
            }
        }

        public class ParseAllCorrelationFragments : IDebugModule
        {
            public bool Handles(Uri uri)
            {
                // No trailing slash in the prefix, so both "/correlation/v2/fragments/parse" and
                // longer paths under it match. The singular "/fragment/parse/" route stays
                // separate because "fragments" differs from "fragment/".
                return uri.AbsolutePath.ToLowerInvariant().StartsWith("/correlation/v2/fragments/parse");
            }

            /// <summary>
            /// Unlike the list modules, this one has no catch, so an exception from the snapshot or
            /// the writer propagates to the caller.
            /// </summary>
            public string Handle(Uri uri, DebugContext context)
            {
                var result = new List<ParsedFragmentDetails>();

                bool includeCode = uri.Query.Contains("includeCodeExecution");

                foreach (var fragment in context.AsyncCorrelationManager.GetFragmentsSnapshot())
                {
                    var fragmentDetails = new ParsedFragmentDetails
                    {
                        Key = fragment.Key,
                    };

                    fragmentDetails.LogicalFlow.AddRange(ParsedFrameWriter.GetParsedLogicalFlow(fragment, includeCode));

                    result.Add(fragmentDetails);
                }   

                return JsonConvert.SerializeObject(value: result, formatting: Formatting.Indented);
            }

            /// <summary>
            /// Shape matches ParseExecutionFlow's nested type of the same name but is a separate
            /// class.
            /// </summary>
            internal class ParsedFragmentDetails
            {
                public ParsedFragmentDetails()
                {
                    LogicalFlow = new List<string>();
                }

                public string Key { get; set; }

                public List<string> LogicalFlow { get; set; }
            }
        }

        public class ExplainSolutionForExecutionFlow : IDebugModule
        {
            public bool Handles(Uri uri)
            {
                return uri.AbsolutePath.ToLowerInvariant().StartsWith("/correlation/v2/flow/solve/");
            }

            public string Handle(Uri uri, DebugContext context)
            {
                // Offset 27 is the length of "/correlation/v2/flow/solve/", the same as the parse
                // route, because "solve" and "parse" have equal length.
                string flowId = uri.AbsolutePath.Substring(startIndex: 27);
                var flow = context.AsyncCorrelationManager.GetCurrentExecutionFlowsSnapshot()
                                  .SingleOrDefault(predicate: f => f.Id == flowId);

                if (flow == null) return "Flow not found";

                // The solver is given the origin as its starting point, so a flow without one is
                // answered with a message before any solving.
                if (flow.Origin == null)
                {
                    return "No origin frame with an entrypoint exists within this flow";
                }

                try
                {
                    var explainer = new CorrelationExplainer();
                    // Candidate branches are every fragment in the current snapshot whose
                    // ProcessId equals the origin's. Fragments from other processes are never
                    // offered, while fragments not in this flow's list can be. The explainer
                    // collects the reasoning for the attempt.
                    var result = context.AsyncCorrelationManager.Solver.Solve(origin: flow.Origin, 
                        branches: context.AsyncCorrelationManager.GetFragmentsSnapshot().Where(f => f.ProcessId == flow.Origin.ProcessId).ToList(), explainer: explainer);

                    // A failed result reports the solver's stack, the partial flow as text and the
                    // explanation recorded for that attempt id.
                    if (result is FailedExecutionFlowSolverResult fail)
                    {
                        var details = new FailedSolutionResultDetails
                        {
                            Stack = fail.Stack.ToList(),
                            PartialSolution = fail.Flow.Select(f => f.ToString()).ToList(),
                            Explaination = explainer.GetExplaination(fail.AttemptId)
                        };

                        return JsonConvert.SerializeObject(value: details, formatting: Formatting.Indented);
                    }
                    else
                    {
                        // Any result that is not a failure is read as a success. The first two
                        // entries are a count line and an empty line, then one entry per step.
                        var success = result as SuccessfulExecutionFlowSolverResult;
                        var solved = new List<string>();
                        solved.Add($"Solution found with {success.Flow.Count} frames");
                        solved.Add(string.Empty);
                        foreach (var step in success.Flow)
                        {
                            // Each step is wrapped in quotes with a trailing comma before
                            // serialization. A step printing as A becomes the JSON string
                            // "\"A\",".
                            solved.Add($"\"{step}\",");
                        }

                        return JsonConvert.SerializeObject(value: solved, formatting: Formatting.Indented);
                    }
                }
                catch (Exception e)
                {
                    return $"Solve failed with exception: {e}";
                }
            }

            internal class FailedSolutionResultDetails
            {
                public FailedSolutionResultDetails()
                {
                    Explaination = new List<string>();
                }

                public List<long> Stack { get; set; }
                public List<string> PartialSolution { get; set; }
                public List<string> Explaination { get; set; }
            }
        }

        public class DumpExecutionFlow : IDebugModule
        {
            /// <summary>
            /// Root folder for dumps. Each flow gets a subfolder named after its id.
            /// </summary>
            private string _debugFolder;

            public DumpExecutionFlow(string debugFolder)
            {
                _debugFolder = debugFolder;
            }

            public bool Handles(Uri uri)
            {
                return uri.AbsolutePath.ToLowerInvariant().StartsWith("/correlation/v2/flow/dump/");
            }

            public string Handle(Uri uri, DebugContext context)
            {
                // Offset 26 is the length of "/correlation/v2/flow/dump/". The id is used both for
                // lookup and as a folder name.
                string flowId = uri.AbsolutePath.Substring(startIndex: 26);
                var flow = context.AsyncCorrelationManager.GetCurrentExecutionFlowsSnapshot()
                                  .SingleOrDefault(predicate: f => f.Id == flowId);

                if (flow == null) return "Flow not found";

                // The origin trace, when present, is bundled first, followed by each branch trace
                // in order. A flow with neither produces a package of an empty list.
                var bundles = new List<DetailsBundle>();
                if (flow.Origin != null)
                {
                    bundles.Add(item: new DetailsBundle(flow.Origin.Trace));
                }
                
                if (flow.Branches != null && flow.Branches.Count > 0)
                {
                    bundles.AddRange(collection: flow.Branches.Select(b => new DetailsBundle(b.Trace)));
                }
                
                // Compression runs outside the try, so its exceptions are not turned into a
                // message.
                byte[] package = TraceCompressionHelpers.Compress(bundles);

                try
                {
                    // CreateDirectory succeeds if the folder already exists. The file is named by
                    // process id and WriteAllBytes replaces any earlier dump of the same flow and
                    // process.
                    var outputFolder = Directory.CreateDirectory(path: Path.Combine(_debugFolder, flowId));
                    string pkgPath = Path.Combine(outputFolder.FullName, $"{flow.ProcessId}.package");
                    File.WriteAllBytes(pkgPath, package);

                    return "Dumped package output to " + pkgPath;
                }
                catch (IOException e)
                {
                    return $"Failed with exception: {e}";
                }
            }
        }

        public class EnableDebugDataFlag : IDebugModule
        {
            /// <summary>
            /// The transmitter is supplied at construction and shared with whoever else holds it,
            /// so enabling a flag here affects that transmitter globally.
            /// </summary>
            private readonly IDebugDataTransmitter _transmitter;

            public EnableDebugDataFlag(IDebugDataTransmitter transmitter)
            {
                _transmitter = transmitter;
            }

            public bool Handles(Uri uri)
            {
                return uri.AbsolutePath.ToLowerInvariant().StartsWith("/correlation/v2/debugdata/enable/");
            }

            public string Handle(Uri uri, DebugContext context)
            {
                // Offset 33 is the length of "/correlation/v2/debugdata/enable/". The remainder is
                // the flag name.
                string flag = uri.AbsolutePath.Substring(startIndex: 33);

                // Parsing ignores case, so "foo" and "FOO" name the same member. Enum.TryParse
                // also accepts numeric text and comma-separated names.
                if (!Enum.TryParse<DebugDataFlag>(value: flag, ignoreCase: true, out var parsed))
                {
                    return "Error: Invalid flag " + flag + " specified";
                }
                
                _transmitter.EnableDebugFlag(flag: parsed);

                // The reply echoes the parsed enum value, not the raw path text.
                return "Enabled " + parsed;
            }
        }

        public class DisableDebugDataFlag : IDebugModule
        {
            private readonly IDebugDataTransmitter _transmitter;

            public DisableDebugDataFlag(IDebugDataTransmitter transmitter)
            {
                _transmitter = transmitter;
            }

            public bool Handles(Uri uri)
            {
                return uri.AbsolutePath.ToLowerInvariant().StartsWith("/correlation/v2/debugdata/disable/");
            }

            public string Handle(Uri uri, DebugContext context)
            {
                // Offset 34 is the length of "/correlation/v2/debugdata/disable/", one more than
                // the enable route.
                string flag = uri.AbsolutePath.Substring(startIndex: 34);

                if (!Enum.TryParse<DebugDataFlag>(value: flag, ignoreCase: true, out var parsed))
                {
                    return "Error: Invalid flag " + flag + " specified";
                }
                
                // Mirrors EnableDebugDataFlag: the same parsing rules apply, and the flag is
                // cleared on the injected transmitter.
                _transmitter.DisableDebugFlag(flag: parsed);

                return "Disabled " + parsed;
            }
        }
    }
}
