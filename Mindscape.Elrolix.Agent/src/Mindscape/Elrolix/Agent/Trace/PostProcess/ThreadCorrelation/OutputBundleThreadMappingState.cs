/*
 * Records which thread each call id ran on, and answers lookups by call id.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public class OutputBundleThreadMappingState
    {
        private Dictionary<int, int> _callMappings = new Dictionary<int, int>();
        public void Add(int callId, int threadId)
        {
            // Dictionary.Add throws on a duplicate call id, so each call can be mapped only once.
            _callMappings.Add(callId, threadId);
        }

        public int GetThreadIdByCallId(int callId)
        {
            if (!_callMappings.ContainsKey(callId))
            {
                // -1 marks an unknown call, so callers should check for it or call Contains first.
                return -1;
            }
            return _callMappings[callId];
        }

        public bool Contains(int callId)
        {
            return _callMappings.ContainsKey(callId);
        }
    }
}
