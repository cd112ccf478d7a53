/*
 * Finds the connection string used by one command instance, redacts its credentials in place in
 * the trace argument, and passes the redacted text to the parser to fill the query infos. First it
 * looks for a "connectionString" argument on the command class's own calls. Failing that, it
 * follows connection instance ids passed to the command's constructor or Connection setter. It
 * then looks for the string on that connection's constructor or ConnectionString setter call. Only
 * the first string found is processed.
 */
using System.Data.Common;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Elrolix.Agent.Core.Utils;

namespace Mindscape.Elrolix.Agent.Transformers.ConnectionString;

public class ExtractConnectionString : IExtractConnectionString
{
    public static readonly ExtractConnectionString Instance = new ExtractConnectionString(ConnectionStringParser.Instance);
    private ConnectionStringParser _connectionStringParser;

    public ExtractConnectionString(ConnectionStringParser connectionStringParser)
    {
        _connectionStringParser = connectionStringParser;
    }

    public void ProcessConnectionString(IEnumerable<MethodPair> callsByInstanceId,
        List<ProfiledQueryInfo> allQueryInfos, ITransformerContext context, string commandClassName,
        string connectionClassName)
    {
        // The sequence is materialised once because it is enumerated twice: by the direct search
        // and again by the fallback loop.
        var callsByInstanceIdList = callsByInstanceId.ToList();
        var connectionStringHolder =
            callsByInstanceIdList.Where(c => c.MethodInfo.ClassName == commandClassName)
                .SelectMany(c => c.Call.Arguments ?? Enumerable.Empty<VariableInfo>())
                .FirstOrDefault(argument => argument.Name == "connectionString" &&
                                            argument.Values.Count > 0 && argument.Values[0] != null);

        if (connectionStringHolder != null)
        {
            var connectionstring = _connectionStringParser.RedactCredentials(connectionStringHolder.Values[0].ToString());
            // The original value is overwritten with the redacted text, so the trace argument
            // keeps only the redacted form.
            connectionStringHolder.Values[0] = connectionstring;
            _connectionStringParser.ParseConnectionString(allQueryInfos, connectionstring);
            return;
        }

        var commandMethodsWithConn = callsByInstanceIdList.Where(c =>
            c.MethodInfo.ClassName == commandClassName && (c.MethodInfo.MethodName == ".ctor" || c.MethodInfo.MethodName == "set_Connection") && c.Call.Arguments?.Count > 0);

        foreach (var commandMethodWithConn in commandMethodsWithConn)
        {
            // The instance id may be recorded as a long or an int. A long above zero is used
            // first, otherwise an int above zero. For example, Values [42] holding an int gives
            // 42. A missing, zero or negative value leaves 0, and this command call is skipped.
            ulong connInstanceId = 0;
            var conn = commandMethodWithConn.Call.Arguments.FirstOrDefault(argument =>
                argument.Name == "connection" || argument.Name == "value");
            if (conn != null) 
            {
                long connInstanceIdObj = conn.Values.OfType<long>().FirstOrDefault();
                if (connInstanceIdObj > 0)
                {
                    connInstanceId = (ulong)connInstanceIdObj;
                } 
                else
                {
                    int connInstanceIdInt = conn.Values.OfType<int>().FirstOrDefault();
                    if (connInstanceIdInt > 0)
                    {
                        connInstanceId = (ulong)connInstanceIdInt;
                    }
                }
            }

            if (connInstanceId == 0)
            {
                continue;
            }

            // A null result means nothing was recorded for that connection instance, so the next
            // command call is tried.
            var methodsForConnInstance = context.GetByInstanceId(connInstanceId);

            if (methodsForConnInstance == null)
            {
                continue;
            }

            var connectionInstanceContainer = methodsForConnInstance.Where(c =>
                    c.MethodInfo.ClassName == connectionClassName &&
                    (c.MethodInfo.MethodName == "set_ConnectionString" || c.MethodInfo.MethodName == ".ctor"))
                .SelectMany(c => c.Call.Arguments ?? Enumerable.Empty<VariableInfo>())
                .FirstOrDefault(argument =>
                    (argument.Name == "connectionString" || argument.Name == "ConnectionString" || argument.Name == "value") &&
                    argument.Values.Count > 0 && argument.Values[0] != null);

            if (connectionInstanceContainer != null)
            {
                var connectionString = _connectionStringParser.RedactCredentials(connectionInstanceContainer.Values[0].ToString());
                connectionInstanceContainer.Values[0] = connectionString;
                _connectionStringParser.ParseConnectionString(allQueryInfos, connectionString);
                // The method returns after the first connection that yields a string, so later
                // command calls are not examined. If no call yields one, the query infos are left
                // untouched.
                return;
            }
        }
    }
}
