/*
 * Builds RuntimeIssueException instances that carry facts about a trace bundle in their Data
 * dictionary. CreateIssue records the primary trace's identity, duration and collection sizes,
 * then ranks its most-called functions into one text entry. A null bundle yields an exception with
 * only the message. The exception is returned, not thrown, so the caller decides when to raise it.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Elrolix.Agent.Core.Utils
{
    [Serializable]
    public class RuntimeIssueException : Exception
    {
        public RuntimeIssueException()
        {
        }

        public RuntimeIssueException(string message) : base(message)
        {
        }

        public RuntimeIssueException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor matching the [Serializable] attribute; it passes the stored
        /// state to Exception.
        /// </summary>
        protected RuntimeIssueException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public static class RuntimeUtils
    {
        public static RuntimeIssueException CreateIssue(string issueMessage, DetailsBundle associatedBundle)
        {
            var ex = new RuntimeIssueException(issueMessage);
            if (associatedBundle != null)
            {
                ex.Data.Add("Primary.ProcessId", associatedBundle.PrimaryTrace.ProcessId);
                ex.Data.Add("Primary.ThreadId", associatedBundle.PrimaryTrace.ThreadId);
                ex.Data.Add("Primary.SequenceNo", associatedBundle.PrimaryTrace.SequenceNo);
                ex.Data.Add("Primary.ThreadType", associatedBundle.PrimaryTrace.ThreadType);
                ex.Data.Add("Primary.DisplayName", associatedBundle.PrimaryTrace.DisplayName);
                ex.Data.Add("Primary.Duration", associatedBundle.PrimaryTrace.Duration);
                ex.Data.Add("Primary.Methods.Count", associatedBundle.PrimaryTrace.Methods.Count);
                ex.Data.Add("Primary.Calls.Count", associatedBundle.PrimaryTrace.Calls.Count);
                ex.Data.Add("Primary.ExternalCalls.Count", associatedBundle.PrimaryTrace.ExternalCalls.Count);
                ex.Data.Add("Primary.Exceptions.Count", associatedBundle.PrimaryTrace.Exceptions.Count);
                ex.Data.Add("Primary.Queries.Count", associatedBundle.PrimaryTrace.Queries.Count);

                var builder = new StringBuilder();
                // Only ProfiledMethodCall entries are counted, grouped by FunctionId and ordered
                // by call count; Take(10) keeps at most ten, and ties stay in first-seen order
                // because GroupBy and OrderByDescending both preserve order.
                var mostCalled = associatedBundle.PrimaryTrace.Calls.OfType<ProfiledMethodCall>()
                    .GroupBy(m => m.FunctionId).OrderByDescending(g => g.Count()).Take(10).ToList();
                var i = 1;
                foreach (var group in mostCalled)
                {
                    // SingleOrDefault throws if two methods share the FunctionId; no match gives
                    // the "Missing function" line instead.
                    var method = associatedBundle.PrimaryTrace.Methods.SingleOrDefault(m => m.FunctionId == group.Key);
                    if (method == null)
                    {
                        builder.AppendLine($"{i}: Missing function:{group.Key} ({group.Count()} calls)");
                    }
                    else
                    {
                        // A function called 42 times and ranked first gives "1:
                        // ClassName::MethodName (42 calls)".
                        builder.AppendLine($"{i}: {method.ClassName}::{method.MethodName} ({group.Count()} calls)");
                    }

                    i++;
                }

                ex.Data.Add("Primary.RankedFunctions", builder.ToString());
            }

            return ex;
        }
    }
}
