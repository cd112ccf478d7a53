/*
 * Fills the gaps inside the root ASP.NET request scope with synthetic frames, so the scope's whole
 * duration is covered by children. Two method infos, "ASP.NET Runtime" and "View Compilation", are
 * added to the trace. The scope's direct children are then copied into a pooled array and
 * stable-sorted. A synthetic child of the entry point is added before the first child, after the
 * last child, and in each gap between consecutive children that do not touch.
 */
using System;
using System.Buffers;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Fillers
{
	public class AddAspNetFillerFrames : ITraceTransformer
	{
		public bool Handles(MethodPair method)
		{
			return method.MethodInfo.ClassName == string.Empty &&
				method.MethodInfo.MethodName == "ASP.NET Request Scope";
		}

		public void Transform(MethodPair method, ITransformerContext context)
		{
			// Only the scope that is the trace's entry point is filled. Nested scopes are left
			// unchanged.
			if (context.Trace.EntryPoint != method.Call)
			{
				return;
			}

			var runtimeInfo = new ProfiledMethodInfo
			{
				ClassName = string.Empty,
				MethodName = "ASP.NET Runtime"
			};
			context.Trace.Add(runtimeInfo);

			var viewInfo = new ProfiledMethodInfo
			{
				ClassName = string.Empty,
				MethodName = "View Compilation"
			};
			context.Trace.Add(viewInfo);

			// The rented size is the trace's total call count, which is an upper bound on the
			// number of children. The pool may return a larger array, so childCallCount, not
			// Length, bounds every use.
			var childCalls = ArrayPool<ProfiledCall>.Shared.Rent(context.Trace.Calls.Count);
			int childCallCount = 0;
			try
			{
				childCallCount = context.CopyAllByParentId(method.Call.Id, childCalls);
				// The gap logic compares each child's end with the next child's start, so the
				// children must be in order first.
				TransformerContext.StableSortCalls(childCalls, childCallCount);

				// With no children the loop does not run, and no filler frames are added.
				for (int i = 0; i < childCallCount; i++)
				{
					var child = childCalls[i];

					if (i == 0)
					{
						// Leading gap example: a scope starting at 100 whose first child starts at
						// 130 gets a runtime frame at 100 with duration 30.
						if (child.Timestamp > method.Call.Timestamp)
						{
							var newCall = new ProfiledMethodCall
							{
								Timestamp = method.Call.Timestamp,
								Duration = child.Timestamp - method.Call.Timestamp,
								FunctionId = runtimeInfo.FunctionId,
								ParentId = context.Trace.EntryPoint.Id,
                                Source = MethodCallSource.Synthetic,
							};

							context.Trace.Add(newCall);
						}
					}

					var childEnd = child.Timestamp + child.Duration;
					var rightEnd = method.Call.Timestamp + method.Call.Duration;

					// The last child only checks the trailing gap up to the scope's end; continue
					// skips the next-child lookup, which would run past the end.
					if (i == childCallCount - 1)
					{
						if (childEnd < rightEnd)
						{
							var newCall = new ProfiledMethodCall
							{
								Timestamp = childEnd,
								Duration = rightEnd - childEnd,
								FunctionId = runtimeInfo.FunctionId,
								ParentId = context.Trace.EntryPoint.Id,
                                Source = MethodCallSource.Synthetic,
							};

							context.Trace.Add(newCall);
						}

						continue;
					}

					var nextChild = childCalls[i + 1];
					// Overlapping or touching children produce no frame. For example, a child
					// ending at 250 followed by one starting at 260 gives a frame at 250 with
					// duration 10.
					if (childEnd < nextChild.Timestamp)
					{
						var newDuration = nextChild.Timestamp - childEnd;
						int functionId = runtimeInfo.FunctionId;

						if (nextChild is ProfiledMethodCall nextCall)
						{
							var nextInfo = context.Trace.FindMethodInfo(nextCall.FunctionId);
							if (nextInfo != null)
							{
								// A gap longer than 1000 that precedes a call into a class with
								// one of these view prefixes is labelled View Compilation. Every
								// other gap is labelled ASP.NET Runtime.
								if (nextInfo.ClassName.StartsWith("ASP._Page_Views_") || nextInfo.ClassName.StartsWith("ASP.views_"))
								{
									if (newDuration > 1000)
									{
										functionId = viewInfo.FunctionId;
									}
								}
							}
						}

						var newCall = new ProfiledMethodCall
						{
							Timestamp = childEnd,
							Duration = newDuration,
							FunctionId = functionId,
							ParentId = context.Trace.EntryPoint.Id,
							Source = MethodCallSource.Synthetic,
						};

						context.Trace.Add(newCall);
					}
				}
			}
			finally
			{
				// Clearing the used slots drops the call references before the array goes back to
				// the shared pool.
				Array.Clear(childCalls, 0, childCallCount);
				ArrayPool<ProfiledCall>.Shared.Return(childCalls);
			}
		}
	}
}
