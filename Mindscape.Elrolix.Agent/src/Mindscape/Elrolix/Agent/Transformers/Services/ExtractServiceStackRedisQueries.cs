/*
 * Rewrites a ServiceStack Redis command call into a query record. Transform formats the command's
 * byte-array arguments into text and locates the call in its instance's time-ordered call list. It
 * then merges the command with its last ReadLine reply into one timed ProfiledQueryCall and
 * removes the merged calls. If exactly one factory call returned the same instance, that call's
 * host is copied onto the query info.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.Base;

namespace Mindscape.Elrolix.Agent.Transformers.Services
{
    public class ExtractServiceStackRedisQueries : RedisBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == ServiceStackCommandClassName && method.MethodInfo.MethodName == ServiceStackCommandMethodName;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            // Instance id 0 is skipped because every later lookup is keyed by this id.
            if (method.Call.InstanceId == 0)
            {
                return;
            }

            // A null or empty command text ends the transform before anything is added to the
            // trace.
            var commandText = ExtractCommandText(method.Call);

            if (string.IsNullOrEmpty(commandText))
            {
                return;
            }

            var calls = context.GetByInstanceId(method.Call.InstanceId);

            if (calls == null)
            {
                return;
            }

            // FindCallIndex binary-searches the list, so the list must be sorted by timestamp and
            // then by id.
            var methodCallIndex = FindCallIndex(calls, method);

            if (methodCallIndex < 0)
            {
                return;
            }

            // Calls up to the next command-method call on the same instance are treated as this
            // command's reply. If there is no next command call, the range runs to the end of the
            // list.
            var nextStartCallIndex = calls.Count;

            for (int i = methodCallIndex + 1; i < calls.Count; i++)
            {
                if (calls[i].MethodInfo.MethodName == ServiceStackCommandMethodName)
                {
                    nextStartCallIndex = i;
                    break;
                }
            }

            var queryInfo = new ProfiledQueryInfo
            {
                Provider = ProviderName,
                CommandText = commandText
            };

            context.Trace.Add(queryInfo);

            // Among ReadLine calls in the range, the one with the latest timestamp marks the end
            // of the reply.
            MethodPair? lastReadCall = null;

            for (int i = methodCallIndex + 1; i < nextStartCallIndex; i++)
            {
                MethodPair c = calls[i];

                if (c.MethodInfo.MethodName == "ReadLine")
                {
                    if (lastReadCall == null || ((ProfiledCall)c.Call).Timestamp > ((ProfiledCall)lastReadCall.Call).Timestamp)
                    {
                        lastReadCall = c;
                    }
                }
            }

            // If no ReadLine call exists, the command call itself is used, so the duration reduces
            // to its own.
            lastReadCall ??= method;

            // Duration spans from the command start to the end of the last read. For example, a
            // command at 100 and a ReadLine at 130 lasting 10 give 30 + 10 = 40.
            var entry = new ProfiledQueryCall
            {
                QueryId = queryInfo.QueryId,
                ParentId = ((ProfiledCall)method.Call).ParentId,
                Timestamp = ((ProfiledCall)method.Call).Timestamp,
                Duration = (((ProfiledCall)lastReadCall.Call).Timestamp - ((ProfiledCall)method.Call).Timestamp) + ((ProfiledCall)lastReadCall.Call).Duration
            };

            context.Trace.Add(entry);
            // Only the chosen ReadLine call is removed, so earlier ReadLine calls in the range
            // stay in the trace. The command call is removed separately, which avoids removing the
            // same call twice when no ReadLine was found.
            context.Trace.Remove((ProfiledCall)lastReadCall.Call);

            if (method != lastReadCall)
            {
                context.Trace.Remove((ProfiledCall)method.Call);
            }

            // The plain client factory is checked first, and the cache client factory is checked
            // only if it yields nothing.
            var clientBuild = FindFactoryFrame(context, ServiceStackClientFactoryClassName, method.Call.InstanceId);

            if (clientBuild == null)
            {
                clientBuild = FindFactoryFrame(context, ServiceStackCacheClientFactoryClassName, method.Call.InstanceId);
            }

            if (clientBuild != null)
            {
                foreach (var arg in clientBuild.Call.Arguments)
                {
                    if (arg.Name == "host")
                    {
                        // Each argument named host overwrites the previous one, and the database
                        // is always recorded as "0".
                        queryInfo.Host = arg.Values.First().ToString()!;
                        queryInfo.Database = "0";
                    }
                }
            }
        }

        /// <summary>
        /// Scans one class's calls for the factory method whose return value identifies the
        /// instance. It returns null when the class has no calls or nothing matches, and throws if
        /// more than one call matches.
        /// </summary>
        private static MethodPair? FindFactoryFrame(ITransformerContext context, string className, ulong instanceId)
        {
            var calls = context.GetByClassName(className);

            if (calls == null)
            {
                return null;
            }

            MethodPair? factoryCall = null;

            foreach (var call in calls)
            {
                if (call.MethodInfo.MethodName != ServiceStackClientFactoryMethodName)
                {
                    continue;
                }

                if (call.Call.ReturnValue == null || !ReturnsInstance(call.Call.ReturnValue, instanceId))
                {
                    continue;
                }

                if (factoryCall != null)
                {
                    throw new System.InvalidOperationException("Sequence contains more than one matching element");
                }

                factoryCall = call;
            }

            return factoryCall;
        }

        /// <summary>
        /// Only Int32 or Int64 return values can identify an instance. The first value of the
        /// matching CLR type is compared with the id, and any other variable type gives false.
        /// </summary>
        private static bool ReturnsInstance(VariableInfo returnValue, ulong instanceId)
        {
            if (returnValue.Type == VariableType.DotNet_Int32)
            {
                foreach (var value in (IList<object>)returnValue.Values)
                {
                    if (value is int i)
                    {
                        return i == (long)instanceId;
                    }
                }
                // Reached when an Int32-typed value holds no int, and the same applies below for
                // Int64. The exception then propagates out of Transform.
                throw new System.InvalidOperationException("Sequence contains no matching element");
            }
            else if (returnValue.Type == VariableType.DotNet_Int64)
            {
                foreach (var value in (IList<object>)returnValue.Values)
                {
                    if (value is long l)
                    {
                        return l == (long)instanceId;
                    }
                }
                throw new System.InvalidOperationException("Sequence contains no matching element");
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Performs a standard binary search ordered by timestamp, with id as the tie-breaker, and
        /// returns -1 when there is no exact match.
        /// </summary>
        private static int FindCallIndex(List<MethodPair> calls, MethodPair target)
        {
            var low = 0;
            var high = calls.Count - 1;

            while (low <= high)
            {
                // Computing mid this way avoids overflowing low + high.
                var mid = low + (high - low) / 2;
                var candidate = calls[mid];
                var comparison = ((ProfiledCall)candidate.Call).Timestamp.CompareTo(((ProfiledCall)target.Call).Timestamp);

                if (comparison == 0)
                {
                    comparison = ((ProfiledCall)candidate.Call).Id.CompareTo(((ProfiledCall)target.Call).Id);
                }

                if (comparison < 0)
                {
                    low = mid + 1;
                }
                else if (comparison > 0)
                {
                    high = mid - 1;
                }
                else
                {
                    return mid;
                }
            }

            return -1;
        }

        /// <summary>
        /// Builds display text from the VariableInfo entries inside the first argument. Only
        /// byte-array entries produce text, and other entries only count toward separator
        /// placement.
        /// </summary>
        private string? ExtractCommandText(ProfiledMethodCall? call)
        {
            if (call == null || call.Arguments == null || call.Arguments.Count == 0)
            {
                return null;
            }

            var values = call.Arguments[0].Values;

            var argCount = 0;
            var firstBytesArgIndex = -1;
            var isBinary = false;

            // argCount counts every VariableInfo entry. firstBytesArgIndex is the position of the
            // first byte-array entry among them, and isBinary becomes true once any byte array
            // holds at least one byte.
            for (int j = 0; j < values.Count; j++)
            {
                if (values[j] is VariableInfo original)
                {
                    if (original.Type == VariableType.Native_ArrayByte)
                    {
                        if (firstBytesArgIndex < 0)
                        {
                            firstBytesArgIndex = argCount;
                        }

                        if (!isBinary)
                        {
                            for (int i = 0; i < original.Values.Count; i++)
                            {
                                if (original.Values[i] is byte)
                                {
                                    isBinary = true;
                                    break;
                                }
                            }
                        }
                    }

                    argCount++;
                }
            }

            // No text is produced when there is no byte array at all, or when no byte array holds
            // bytes and the first byte array is the last entry.
            if (firstBytesArgIndex < 0 || (!isBinary && firstBytesArgIndex == argCount - 1))
            {
                return null;
            }

            var queryParts = new StringBuilder();
            var totalLength = 0;
            var keyArgCount = 0;

            for (int j = 0; j < values.Count; j++)
            {
                if (values[j] is VariableInfo original)
                {
                    if (original.Type == VariableType.Native_ArrayByte)
                    {
                        AppendFormattedBytes(original.Values, queryParts, ref totalLength);

                        // A space follows each byte array unless its entry is the last
                        // VariableInfo. Because non-byte entries are counted too, a trailing space
                        // can appear.
                        if (keyArgCount < argCount - 1)
                        {
                            AppendClamped(queryParts, ' ', ref totalLength);
                        }
                    }

                    keyArgCount++;
                }
            }

            // totalLength counts every character, including those dropped after the limit. For
            // example, 30 characters past the limit yields the suffix " (+ 30 more bytes)".
            if (totalLength > MaximumRedisQueryTextLength)
            {
                return queryParts + " (+ " + (totalLength - MaximumRedisQueryTextLength) + " more bytes)";
            }

            return queryParts.ToString();
        }

        /// <summary>
        /// The first pass counts bytes so that the second pass can tell which byte is last and omit
        /// the trailing separator.
        /// </summary>
        private static void AppendFormattedBytes(IList<object> values, StringBuilder builder, ref int totalLength)
        {
            var numBytes = 0;
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] is byte)
                {
                    numBytes++;
                }
            }

            var index = 0;
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] is byte value)
                {
                    // Printable bytes are written as characters. All others, including space 0x20,
                    // become two hex digits followed by ", " unless they are the array's last
                    // byte. For example, bytes 0x0D, 0x0A give "0D, 0A".
                    if (value >= '!' && value <= '~') // ASCII range of letters, numbers & punctuation
                    {
                        AppendClamped(builder, (char)value, ref totalLength);
                    }
                    else
                    {
                        AppendClamped(builder, GetHexCharacter(value >>> 4), ref totalLength);
                        AppendClamped(builder, GetHexCharacter(value & 0xf), ref totalLength);

                        if (index < numBytes - 1)
                        {
                            AppendClamped(builder, ',', ref totalLength);
                            AppendClamped(builder, ' ', ref totalLength);
                        }
                    }

                    index++;
                }
            }
        }

        /// <summary>
        /// Characters are appended only while under the limit, but the counter always grows, which
        /// lets the caller report how much was cut.
        /// </summary>
        private static void AppendClamped(StringBuilder builder, char value, ref int totalLength)
        {
            if (totalLength < MaximumRedisQueryTextLength)
            {
                builder.Append(value);
            }

            totalLength++;
        }

        private static char GetHexCharacter(int value)
        {
            // Maps 0–9 to '0'–'9' and 10–15 to 'A'–'F'. For example, 0x3C gives '3' for the high
            // nibble and 'C' for the low one.
            return (char)(value < 10 ? 48 + value : 65 + value - 10);
        }
    }
}
