/*
 * Reads the host and database out of key=value connection strings into every ProfiledQueryInfo of
 * a list, and removes credential keys from such strings. Both paths tokenize with
 * DbConnectionStringBuilder and treat a string it rejects as absent rather than throwing.
 * Subclasses override ParseConnectionString and ProcessConnectionStringSegment for providers with
 * a different syntax.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Elrolix.Agent.Core.Utils;

public class ConnectionStringParser
{
    public static ConnectionStringParser Instance = new();
    /// <summary>
    /// Removes every key that IsSensitiveKey flags and rebuilds the string; for example,
    /// Server=db;Password=x keeps only the server pair. Null or empty input is returned unchanged,
    /// and a string the builder rejects yields an empty string, not the original text.
    /// </summary>
    public virtual string RedactCredentials(string connectionString)
    {
        if (string.IsNullOrEmpty(connectionString))
        {
            return connectionString;
        }

        try
        {
            var builder = new DbConnectionStringBuilder
            {
                ConnectionString = connectionString
            };

            // The keys are copied into an array first because removing from the builder while
            // enumerating Keys would invalidate the enumeration.
            var keysToRemove = builder.Keys.Cast<string>()
                .Where(IsSensitiveKey)
                .ToArray();

            foreach (var key in keysToRemove)
            {
                builder.Remove(key);
            }

            return builder.ConnectionString;
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    public virtual void ParseConnectionString(List<ProfiledQueryInfo> queryInfo, string connectionString)
    {
        if (string.IsNullOrEmpty(connectionString))
        {
            return;
        }

        try
        {
            DbConnectionStringBuilder _connectionStringBuilder = new DbConnectionStringBuilder();

            _connectionStringBuilder.ConnectionString = connectionString;

            // Keys are lowercased so that the switch in ProcessConnectionStringSegment can match
            // them exactly.
            foreach (string key in _connectionStringBuilder.Keys)
            {
                ProcessConnectionStringSegment(queryInfo, key.ToLowerInvariant(), _connectionStringBuilder[key]?.ToString());
            }
        }
        catch (ArgumentException)
        {
            // Handled using default values
        }
    }

    /// <summary>
    /// Expects the key to be lowercase already, and ignores keys it doesn't know. The value is
    /// written to every entry in the list, so when a string carries both host and server, whichever
    /// is processed later wins.
    /// </summary>
    public virtual void ProcessConnectionStringSegment(List<ProfiledQueryInfo> queryInfo, string key, string value)
    {
        switch (key)
        {
            // http://www.connectionstrings.com/informix/
            case "host":
            case "addr":
                queryInfo.ForEach(q => q.Host = value);
                break;
            case "server": // Microsoft, PostgreSql, MySql, Informix, Odbc, Ole Db .....
            case "data source": // Odbc relay
            case "address":
            case "network address":
                queryInfo.ForEach(q => q.Host = value);
                break;
            case "database": // MicrosoftSqlServer, MySql, Ole Db, Odbc
            case "initial catalog": // MicrosoftSqlServer, Odbc
                queryInfo.ForEach(q => q.Database = value);
                break;
        }
    }

    private static bool IsSensitiveKey(string key)
    {
        // Matches pwd and the api key and access token spellings exactly, plus any key ending in
        // password or secret, such as ClientSecret, all ignoring case.
        return key.Equals("pwd", StringComparison.OrdinalIgnoreCase)
               || key.EndsWith("password", StringComparison.OrdinalIgnoreCase)
               || key.Equals("access token", StringComparison.OrdinalIgnoreCase)
               || key.Equals("accesstoken", StringComparison.OrdinalIgnoreCase)
               || key.Equals("api key", StringComparison.OrdinalIgnoreCase)
               || key.Equals("apikey", StringComparison.OrdinalIgnoreCase)
               || key.EndsWith("secret", StringComparison.OrdinalIgnoreCase);
    }

}
