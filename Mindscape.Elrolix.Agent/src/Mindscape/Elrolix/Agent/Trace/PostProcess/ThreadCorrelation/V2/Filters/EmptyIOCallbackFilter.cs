/*
 * Recognises standalone IO completion callbacks whose small call tree holds nothing worth keeping,
 * returning true so the bundle can be filtered out. It applies only to bundles with exactly one
 * trace whose primary trace has calls and is rooted at
 * _IOCompletionCallback::PerformIOCompletionCallback. The call count then picks one of three
 * shapes of two, three or four calls. Each shape is checked by walking first children down from
 * the entry point, resolving every FunctionId through FindMethodInfo and comparing the method's
 * FullName, written as Class::Method.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.V2.Filters
{
    public class EmptyIOCallbackFilter : ICorrelationBundleFilter
    {
        public bool Filter(DetailsBundle bundle)
        {
            // We filter out synthesised IO Callbacks if we believe we have a complete understanding of the call stack below this and we consider it to be non-interesting
            // Currently the only patterns are IOCompletionCallback.PerformIOCompletionCallback -> ExecutionContext.Run -> ExecutionContext.RunInternal
            //                             or IOCompletionCallback.PerformIOCompletionCallback -> ExecutionContext.RunInternal
            //                             or IOCompletionCallback.PerformIOCompletionCallback -> ExecutionContext.RunInternal -> TaskCompletionSource.TrySetResult -> Task.FinishContinuations

            if (bundle.Traces.Count() == 1
                && bundle.PrimaryTrace != null
                && bundle.PrimaryTrace.Calls.Count > 0)
            {
                // The root is identified by the entry point's method, resolved from its
                // FunctionId; a null lookup fails the match.
                var rootMethod = bundle.PrimaryTrace.FindMethodInfo(bundle.PrimaryTrace.EntryPoint.FunctionId);

                if (rootMethod != null && rootMethod.FullName == "System.Threading._IOCompletionCallback::PerformIOCompletionCallback")
                {
                    // two call stack:
                    //   - System.Threading._IOCompletionCallback::PerformIOCompletionCallback
                    //     -> System.Threading.ExecutionContext::RunInternal

                    if (bundle.PrimaryTrace.Calls.Count == 2)
                    {
                        // Only the first child of the entry point is examined; the call count, not
                        // a check of siblings, is what limits the size of the tree.
                        var childMethodCall = bundle.PrimaryTrace.GetChildrenByParentId(bundle.PrimaryTrace.EntryPoint.Id).First() as ProfiledMethodCall;

                        // The as-cast yields null for a child that is not a method call, such as a
                        // thread or exception call, and the match then fails.
                        if (childMethodCall != null)
                        {
                            var childMethod = bundle.PrimaryTrace.FindMethodInfo(childMethodCall.FunctionId);

                            if (childMethod != null && childMethod.FullName == "System.Threading.ExecutionContext::RunInternal")
                            {
                                return true;
                            }
                        }
                    }

                    // three call stacks:
                    //   - System.Threading._IOCompletionCallback::PerformIOCompletionCallback
                    //     -> System.Threading.ExecutionContext::Run
                    //      -> System.Threading.ExecutionContext::RunInternal

                    if (bundle.PrimaryTrace.Calls.Count == 3)
                    {
                        // Same count-then-shape approach: with three calls the chain must be Run
                        // under the root and RunInternal under Run.
                        var executionContextRun = bundle.PrimaryTrace.GetChildrenByParentId(bundle.PrimaryTrace.EntryPoint.Id).First() as ProfiledMethodCall;

                        if (executionContextRun != null)
                        {
                            var method1 = bundle.PrimaryTrace.FindMethodInfo(executionContextRun.FunctionId);

                            if (method1 != null && method1.FullName == "System.Threading.ExecutionContext::Run")
                            {
                                // If Run had no child here, FirstOrDefault() yields null. In a three-call
                                // chain the third call is expected to hang under Run.
                                var executionContextRunInternal = bundle.PrimaryTrace.GetChildrenByParentId(executionContextRun.Id).FirstOrDefault() as ProfiledMethodCall;

                                // FirstOrDefault plus this null check means a Run with no children
                                // fails the match instead of throwing.
                                if (executionContextRunInternal != null)
                                {
                                    var method2 = bundle.PrimaryTrace.FindMethodInfo(executionContextRunInternal.FunctionId);

                                    if (method2 != null && method2.FullName == "System.Threading.ExecutionContext::RunInternal")
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }

                    // four call stacks:
                    //   - System.Threading._IOCompletionCallback::PerformIOCompletionCallback
                    //     -> System.Threading.ExecutionContext::RunInternal
                    //      -> System.Threading.Tasks.TaskCompletionSource`1::TrySetResult
                    //       -> System.Threading.Tasks.Task::FinishContinuations

                    if (bundle.PrimaryTrace.Calls.Count == 4)
                    {
                        // With four calls, RunInternal must sit directly under the root, with
                        // TrySetResult and FinishContinuations each as first child below it; there
                        // is no Run frame in this shape.
                        var executionContextRunInternal = bundle.PrimaryTrace.GetChildrenByParentId(bundle.PrimaryTrace.EntryPoint.Id).First() as ProfiledMethodCall;

                        if (executionContextRunInternal != null)
                        {
                            var method1 = bundle.PrimaryTrace.FindMethodInfo(executionContextRunInternal.FunctionId);

                            if (method1 != null && method1.FullName == "System.Threading.ExecutionContext::RunInternal")
                            {
                                var taskCompletionSourceTrySetResult = bundle.PrimaryTrace.GetChildrenByParentId(executionContextRunInternal.Id).FirstOrDefault() as ProfiledMethodCall;

                                if (taskCompletionSourceTrySetResult != null)
                                {
                                    var method2 = bundle.PrimaryTrace.FindMethodInfo(taskCompletionSourceTrySetResult.FunctionId);

                                    // The `1 suffix is the CLR name for the one-parameter generic
                                    // TaskCompletionSource<TResult>, so the comparison must
                                    // include it.
                                    if (method2 != null && method2.FullName == "System.Threading.Tasks.TaskCompletionSource`1::TrySetResult")
                                    {
                                        var taskFinishContinuations = bundle.PrimaryTrace.GetChildrenByParentId(taskCompletionSourceTrySetResult.Id).FirstOrDefault() as ProfiledMethodCall;

                                        if (taskFinishContinuations != null)
                                        {
                                            var method3 = bundle.PrimaryTrace.FindMethodInfo(taskFinishContinuations.FunctionId);

                                            // Only when all four names match is the callback
                                            // judged empty; any extra work would show as another
                                            // call and change the count.
                                            if (method3 != null && method3.FullName == "System.Threading.Tasks.Task::FinishContinuations")
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reached when there is more than one trace, no primary trace, no calls, another root,
            // a count other than two to four, or any name or call kind in the chain differs; false
            // keeps the bundle.
            return false;
        }
    }
}
