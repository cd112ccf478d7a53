/*
 * Raises the recorded duration of short Thread.Sleep calls to the timeout they requested. Handles
 * accepts calls that are not removed and are shorter than a threshold. Transform reads the first
 * argument only if it is the int millisecondsTimeout, and replaces the duration with that timeout
 * converted to ticks.
 */
using System;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.Agent.Transformers.Fillers
{
    public class ThreadSleepDurationFiller : ITraceTransformer
    {
        private readonly long _durationThreshold;
        
        public ThreadSleepDurationFiller()
        {
            // This threshold is the same value a 1 ms timeout is converted to in Transform. A
            // sleep already recorded at or above it is left alone.
            _durationThreshold = TimeUtils.ConvertToTicks(1000);
        }
        
        public bool Handles(MethodPair method)
        {
            if (method.MethodInfo.ClassName == "System.Threading.Thread" &&
                method.MethodInfo.MethodName == "Sleep" &&
                method.Call.Duration < _durationThreshold &&
                !method.Call.Removed)
            {
                return true;
            }

            return false;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            if (method.Call.Arguments == null || method.Call.Arguments.Count <= 0)
            {
                return;
            }

            var arg = method.Call.Arguments[0];
            if (arg.Name != "millisecondsTimeout" || arg.Type != VariableType.Int)
            {
                return;
            }

            // A zero or negative timeout, such as Sleep(0), leaves the measured duration
            // unchanged.
            var millisecondsTimeout = (int)arg.Values[0];
            
            if (millisecondsTimeout > 0)
            {
                // Convert milliseconds to ticks
                long newDuration = TimeUtils.ConvertToTicks(millisecondsTimeout * 1000L);
                method.Call.Duration = newDuration;
            }
        }
    }
}
