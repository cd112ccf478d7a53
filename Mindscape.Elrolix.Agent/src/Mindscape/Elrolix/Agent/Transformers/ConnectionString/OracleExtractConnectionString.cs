/*
 * Oracle variant of connection string extraction. It resolves a connection instance id from the
 * command's calls, finds that connection's constructor or ConnectionString setter call, reads the
 * string and hands it to the Oracle connection string parser. The argument value in the trace is
 * left as read. A missing id, a failed instance lookup or no matching call ends processing with
 * the query infos unchanged.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Elrolix.Agent.Core.Utils;

namespace Mindscape.Elrolix.Agent.Transformers.ConnectionString;

internal class OracleExtractConnectionString : IExtractConnectionString
{
    public static readonly OracleExtractConnectionString Instance = new();

    public void ProcessConnectionString(IEnumerable<MethodPair> callsByInstanceId,
        List<ProfiledQueryInfo> allQueryInfos, ITransformerContext context, string commandClassName,
        string connectionClassName)
    {
        var connInstanceId = GetConnInstanceId(callsByInstanceId, allQueryInfos, context, commandClassName, connectionClassName);
        if (connInstanceId is null)
        {
            return;
        }

        var connInstanceIdValue = connInstanceId.Value;
        var methodsForConnInstance = context.GetByInstanceId(connInstanceIdValue);

        // Only the first matching connection call is used. It must have at least one argument, and
        // its first argument must hold at least one value.
        var connectionInstanceContainer = methodsForConnInstance?.FirstOrDefault(c =>
        {
            if (c.MethodInfo.ClassName == connectionClassName &&
                (c.MethodInfo.MethodName == "set_ConnectionString" || c.MethodInfo.MethodName == ".ctor") &&
                 c.Call.Arguments?.Count > 0)
            {
                return  c.Call.Arguments[0].Values.Count > 0;
            }
            return false;
        });

        if (connectionInstanceContainer is not null)
        {
            string oracleConnectionString;
            // With exactly two arguments, the string is read from the one named "conn", and if no
            // argument has that name the result is null, which is passed on as is. With any other
            // count, the first value of the first argument is used.
            if (connectionInstanceContainer.Call.Arguments.Count == 2)
            {
                oracleConnectionString = connectionInstanceContainer.Call.Arguments.FirstOrDefault(arg => arg.Name == "conn")?.Values.FirstOrDefault()?.ToString();
            }
            else
            {
                oracleConnectionString = connectionInstanceContainer.Call.Arguments.FirstOrDefault()?.Values.FirstOrDefault()?.ToString();
            }
            OracleConnectionStringParser.Instance.ParseConnectionString(allQueryInfos, oracleConnectionString);
        }
    }
    
    /// <summary>
    /// Setter calls are checked before constructor calls, and the first command call with a
    /// usable connection id decides the result.
    /// </summary>
    private ulong? GetConnInstanceId(IEnumerable<MethodPair> callsByInstanceId, List<ProfiledQueryInfo> allQueryInfos, ITransformerContext context, string commandClassName, string connectionClassName)
    {
        // Both queries are lazy and are evaluated only inside the loops below.
        var commandMethodsWithSetConn = callsByInstanceId.Where(c =>
            c.MethodInfo.ClassName == commandClassName && c.MethodInfo.MethodName == "set_Connection");

        var commandMethodsWithCtor = callsByInstanceId.Where(c =>
            c.MethodInfo.ClassName == commandClassName && c.MethodInfo.MethodName == ".ctor");

        foreach (var commandMethodWithConn in commandMethodsWithSetConn)
        {
            // For the setter, the first argument is taken whatever its name. The constructor loop
            // below looks instead for the argument named "conn".
            var connArg = commandMethodWithConn.Call.Arguments.FirstOrDefault();

            if (connArg != null)
            {
                // A single ulong value is used as is; otherwise a long or an int is required.
                if (connArg.Values.OfType<ulong>().Count() == 1)
                {
                    return connArg.Values.OfType<ulong>().FirstOrDefault();
                }
                // A value list such as [1L, 2L] holds no ulong and two longs, so this branch is
                // skipped. With no int it falls through, and the next setter call is tried.
                if (connArg.Values.OfType<long>().Count() == 1)
                {
                    return (ulong?) connArg.Values.OfType<long>().FirstOrDefault();
                }
                // Without an int value, the next call is tried.
                if (connArg.Values.OfType<int>().Any())
                {
                    return (ulong) connArg.Values.OfType<int>().First();
                }
            }
        }

        // This loop runs only when no setter call produced an id. It applies the same order of
        // checks: a single ulong, then a single long, then any int.
        foreach (var commandMethodWithCtor in commandMethodsWithCtor)
        {
            var conn = commandMethodWithCtor.Call.Arguments.FirstOrDefault(arg => arg.Name == "conn");

            if (conn != null)
            {
                if (conn.Values.OfType<ulong>().Count() == 1)
                {
                    return conn.Values.OfType<ulong>().FirstOrDefault();
                }
                if (conn.Values.OfType<long>().Count() == 1)
                {
                    return (ulong?) conn.Values.OfType<long>().FirstOrDefault();
                }
                if (conn.Values.OfType<int>().Any())
                {
                    return (ulong) conn.Values.OfType<int>().First();
                }
            }
        }

        // Null tells the caller that no id was found, and the caller then returns without parsing.
        return null;
    }
}
