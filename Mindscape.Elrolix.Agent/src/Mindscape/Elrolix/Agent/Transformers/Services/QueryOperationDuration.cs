using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Services
{
	/// <summary>
	/// Works out how long a query operation really ran once async continuations and nested calls
	/// are counted, not just its own recorded frame.
	/// </summary>
	internal static class QueryOperationDuration
	{
		internal static long Calculate(MethodPair operation, ITransformerContext context)
		{
			// Starts from the latest end time anywhere under the operation's own call tree.
			var durationEnd = FindLatestDescendantEnd(operation.Call, context);

			// Async method pairs can be split into a synchronous method frame for the start
			// of the async operation, and a MoveNext() method for the actual computation.
			// These two methods are connected using an async task ID which is passed as
			// part of the method call.  This code figures out any async method frames
			// that are associated with the current operation and finds the computation
			// time (execution end) associated with them.
			var taskId = GetPointerId(operation.Call.ReturnValue?.Values.FirstOrDefault());
			// A task ID of zero means none was found, because GetPointerId returns 0 for missing,
			// non-positive or unrecognised values, so no continuation is matched.
			if (taskId != 0)
			{
				var asyncMethodPairs = context.GetAllReadOnly()
					.Where(candidate => candidate.IsAsyncMoveNext() && 
						GetAsyncTaskId(candidate) == taskId);

				foreach (var asyncMethodPair in asyncMethodPairs)
				{
					durationEnd = Math.Max(durationEnd, FindLatestDescendantEnd(asyncMethodPair.Call, context));
				}
			}

			var methodName = operation.MethodInfo.MethodName;
			const string asyncStateMachineSuffix = ":[AsyncStateMachine]";
			// The suffix is removed so the prefix built below matches the generated state machine
			// class, for example "Repo+<Load>" for method "Load:[AsyncStateMachine]".
			if (methodName.EndsWith(asyncStateMachineSuffix, StringComparison.Ordinal))
			{
				methodName = methodName.Substring(0, methodName.Length - asyncStateMachineSuffix.Length);
			}

			var stateMachineClassPrefix = $"{operation.MethodInfo.ClassName}+<{methodName}>";
			// Only MoveNext frames that start at or after the operation, and before the next call of
			// the same method, are taken, so other runs of the same state machine class are not counted.
			var nextInvocationStart = context.GetAllReadOnly()
				.Where(candidate =>
					candidate.Call.Timestamp > operation.Call.Timestamp &&
					candidate.MethodInfo.ClassName == operation.MethodInfo.ClassName &&
					candidate.MethodInfo.MethodName == operation.MethodInfo.MethodName)
				.Select(candidate => candidate.Call.Timestamp)
				.DefaultIfEmpty(long.MaxValue)
				.Min();
			var stateMachineMethods = context.GetAllReadOnly()
				.Where(candidate =>
					candidate.IsAsyncMoveNext() &&
					candidate.Call.Timestamp >= operation.Call.Timestamp &&
					candidate.Call.Timestamp < nextInvocationStart &&
					candidate.MethodInfo.ClassName.StartsWith(stateMachineClassPrefix, StringComparison.Ordinal));

			foreach (var stateMachineMethod in stateMachineMethods)
			{
				durationEnd = Math.Max(durationEnd, FindLatestDescendantEnd(stateMachineMethod.Call, context));
			}

			// The recorded duration is kept whenever it is longer than the span worked out from
			// descendants, so the result never shrinks.
			return Math.Max(operation.Call.Duration, durationEnd - operation.Call.Timestamp);
		}

		private static ulong GetAsyncTaskId(MethodPair method)
		{
			var value = method.Call
				.Arguments?
				.FirstOrDefault(argument => argument.Name == "AsyncTaskId")
				?.Values
				.FirstOrDefault();

			return GetPointerId(value);
		}

		/// <summary>
		/// Only positive signed values are accepted; any ulong is returned as is, so a ulong zero
		/// also gives 0.
		/// </summary>
		private static ulong GetPointerId(object value)
		{
			return value switch
			{
				int signed when signed > 0 => (ulong)signed,
				long signed when signed > 0 => (ulong)signed,
				uint unsigned when unsigned > 0 => unsigned,
				ulong unsigned => unsigned,
				_ => 0UL,
			};
		}

		/// <summary>
		/// Recurses through every child; a null child list means the call is a leaf.
		/// </summary>
		private static long FindLatestDescendantEnd(ProfiledCall call, ITransformerContext context)
		{
			var latestEnd = call.Timestamp + call.Duration;
			var childCalls = context.GetAllByParentId(call.Id);
			if (childCalls == null)
			{
				return latestEnd;
			}

			foreach (var childCall in childCalls)
			{
				latestEnd = Math.Max(latestEnd, FindLatestDescendantEnd(childCall, context));
			}

			return latestEnd;
		}
	}
}
