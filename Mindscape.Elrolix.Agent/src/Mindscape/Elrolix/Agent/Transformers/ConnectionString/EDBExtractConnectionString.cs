/*
 * Finds the connection string behind profiled database command calls and passes it to
 * ConnectionStringParser. It scans the given calls for a command constructor or Connection setter
 * that received an argument, and reads the connection's instance id from that argument. It then
 * looks up the calls recorded for that connection for a ConnectionString setter or constructor,
 * and parses that call's first argument value into the query infos. The first successful parse
 * ends the whole method.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Elrolix.Agent.Core.Utils;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.ConnectionString
{
  internal class EDBExtractConnectionString : IExtractConnectionString
  {
    /// <summary>
    /// Shared instance; the class has no fields, so one object serves every caller.
    /// </summary>
    public static readonly EDBExtractConnectionString Instance = new EDBExtractConnectionString();

    public void ProcessConnectionString(
      IEnumerable<MethodPair> callsByInstanceId, List<ProfiledQueryInfo> allQueryInfos,
      ITransformerContext context, string commandClassName, string connectionClassName)
    {
      // Only command-class calls with at least one argument qualify; the null-conditional Count
      // comparison is false for a null argument list, so such calls are skipped.
      foreach (MethodPair method1 in callsByInstanceId.Where<MethodPair>((System.Func<MethodPair, bool>) (c => c.MethodInfo.ClassName == commandClassName && (c.MethodInfo.MethodName == ".ctor" || c.MethodInfo.MethodName == "set_Connection") && c.Call.Arguments?.Count > 0)))
      {
        // Instance id of the connection passed to the command; zero means none has been found yet.
        ulong num = 0;
        foreach (VariableInfo current in method1.Call.Arguments)
        {
          if (current != null)
          {
            // Matches a constructor argument named connection or the setter's implicit value
            // parameter.
            if (current.Name == "connection" || current.Name == "value")
            {
              // The id may be recorded as a long or an int: exactly one long value wins, otherwise
              // the first int value is used. For example, Values holding the single long 42 gives
              // id 42.
              if (((IEnumerable<object>) current.Values).OfType<long>().Count<long>() == 1)
                num = (ulong) ((IEnumerable<object>) current.Values).OfType<long>().First<long>();
              else
                num = (ulong) ((IEnumerable<object>) current.Values).OfType<int>().First<int>();
            }
          }
          // Stops at the first argument that yields a nonzero id.
          if (num > 0UL)
            break;
        }
        if (num != 0UL)
        {
          List<MethodPair> list = context.GetByInstanceId(num);
          // Takes the first connection-class call that has a first argument with at least one
          // value.
          MethodPair method2 = list == null ? (MethodPair) null : list.FirstOrDefault<MethodPair>((System.Func<MethodPair, bool>) (c => c.MethodInfo.ClassName == connectionClassName && (c.MethodInfo.MethodName == "set_ConnectionString" || c.MethodInfo.MethodName == ".ctor") && c.Call.Arguments?.Count > 0 && c.Call.Arguments[0].Values.Count > 0));
          if (method2 != null)
          {
            // The break leaves the outer loop, so at most one connection string is parsed per
            // invocation.
            ConnectionStringParser.Instance.ParseConnectionString(allQueryInfos, ((IEnumerable<object>) method2.Call.Arguments[0].Values).First<object>().ToString());
            break;
          }
        }
      }
    }
  }
}
