/*
 * Refines the timing of a database execute frame using start and complete marker calls reported by
 * a diagnostic bridge class. A start marker is paired with the frame through its command argument,
 * which must equal the frame's instance id. A complete marker is paired with that start through a
 * shared operation id and carries the measured duration. A caller-owned set of consumed operation
 * ids is shared across frames, so one operation feeds at most one frame. The private helpers pull
 * a named argument's first value and coerce its integer type to signed or unsigned.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Base
{
    internal static class DatabaseDiagnosticDuration
    {
        internal const string MarkerClassName = "Elrolix.Apm.StartupHook.DatabaseDiagnosticBridge";
        internal const string StartedMethodName = "ReportDatabaseCommandStarted";
        internal const string CompletedMethodName = "ReportDatabaseCommandCompleted";
        internal const string CommandArgumentName = "command";
        internal const string OperationIdArgumentName = "operationId";
        internal const string DurationArgumentName = "durationMicroseconds";

        internal static bool TryGet(MethodPair executionFrame, ITransformerContext context,
            ISet<long> consumedOperationIds, out long timestamp, out long duration)
        {
            // The out values default to the frame's own timing before any early return, so a
            // caller can ignore the result and still use them.
            timestamp = executionFrame.Call.Timestamp;
            duration = executionFrame.Call.Duration;

            var markers = context.GetByClassName(MarkerClassName);
            if (markers == null || markers.Count == 0)
                return false;

            MethodPair startFrame = null;
            long operationId = 0L;

            for (var i = 0; i < markers.Count; i++)
            {
                var marker = markers[i];
                if (marker.MethodInfo.MethodName != StartedMethodName)
                    continue;
                if (marker.Call.Timestamp < executionFrame.Call.Timestamp)
                    continue;
                if (!TryGetUnsignedArgument(marker.Call, CommandArgumentName, out var commandInstanceId))
                    continue;
                if (commandInstanceId != executionFrame.Call.InstanceId)
                    continue;
                if (!TryGetSignedArgument(marker.Call, OperationIdArgumentName, out var candidateOperationId))
                    continue;
                // Zero and negative operation ids are rejected, and ids already claimed by another
                // frame are skipped.
                if (candidateOperationId <= 0 || consumedOperationIds.Contains(candidateOperationId))
                    continue;
                // Choose the latest start marker at or after the execution frame
                if (startFrame != null)
                {
                    if (marker.Call.Timestamp < startFrame.Call.Timestamp)
                        continue;
                    // On equal timestamps the marker with the higher call Id wins.
                    if (marker.Call.Timestamp == startFrame.Call.Timestamp && marker.Call.Id <= startFrame.Call.Id)
                        continue;
                }
                startFrame = marker;
                operationId = candidateOperationId;
            }

            if (startFrame == null)
                return false;

            MethodPair completeFrame = null;
            long measuredDuration = 0L;

            for (var i = 0; i < markers.Count; i++)
            {
                var marker = markers[i];
                if (marker.MethodInfo.MethodName != CompletedMethodName)
                    continue;
                // Complete markers earlier than the chosen start can't belong to it.
                if (marker.Call.Timestamp < startFrame.Call.Timestamp)
                    continue;
                if (!TryGetSignedArgument(marker.Call, OperationIdArgumentName, out var candidateOperationId))
                    continue;
                if (candidateOperationId != operationId)
                    continue;
                if (!TryGetSignedArgument(marker.Call, DurationArgumentName, out var candidateDuration))
                    continue;
                if (candidateDuration < 0)
                    continue;
                // Choose the first complete frame that occurs after the start frame
                if (completeFrame != null && marker.Call.Timestamp >= completeFrame.Call.Timestamp)
                    continue;
                
                // On equal timestamps the earlier marker in list order is kept, because the check
                // above skips later markers with the same timestamp.
                completeFrame = marker;
                measuredDuration = candidateDuration;
            }

            if (completeFrame == null)
                return false;

            // The id is claimed only after a complete marker is found, so an unmatched start stays
            // free for another frame.
            consumedOperationIds.Add(operationId);
            timestamp = startFrame.Call.Timestamp;
            // The longer duration wins: a frame lasting 120 with a measured 450 gives 450. The
            // timestamp moves to the start marker's.
            duration = Math.Max(executionFrame.Call.Duration, measuredDuration);
            return true;
        }

        /// <summary>
        /// Accepts int, long, uint, and ulong values up to long.MaxValue; a larger ulong or any
        /// other type yields false with value 0.
        /// </summary>
        private static bool TryGetSignedArgument(ProfiledMethodCall call, string argumentName, out long value)
        {
            value = 0L;
            var argumentValue = GetArgumentValue(call, argumentName);
            switch (argumentValue)
            {
                case int intValue:
                    value = intValue;
                    return true;
                case long longValue:
                    value = longValue;
                    return true;
                case uint uintValue:
                    value = uintValue;
                    return true;
                case ulong ulongValue when ulongValue <= long.MaxValue:
                    value = (long)ulongValue;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Negative int or long values are rejected, so value never holds a wrapped-around
        /// negative; uint and ulong pass through.
        /// </summary>
        private static bool TryGetUnsignedArgument(ProfiledMethodCall call, string argumentName, out ulong value)
        {
            value = 0UL;
            var argumentValue = GetArgumentValue(call, argumentName);
            switch (argumentValue)
            {
                case int intValue when intValue >= 0:
                    value = (ulong)intValue;
                    return true;
                case long longValue when longValue >= 0:
                    value = (ulong)longValue;
                    return true;
                case uint uintValue:
                    value = uintValue;
                    return true;
                case ulong ulongValue:
                    value = ulongValue;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the first value of the first argument with that name that has any values. Null
        /// entries, empty arguments and a null list all give null, which both converters treat as
        /// failure.
        /// </summary>
        private static object GetArgumentValue(ProfiledMethodCall call, string argumentName)
        {
            if (call.Arguments == null)
                return null;

            for (var i = 0; i < call.Arguments.Count; i++)
            {
                var argument = call.Arguments[i];
                if (argument?.Name != argumentName)
                    continue;
                if (argument.Values.Count == 0)
                    continue;
                return argument.Values[0];
            }

            return null;
        }
    }
}
