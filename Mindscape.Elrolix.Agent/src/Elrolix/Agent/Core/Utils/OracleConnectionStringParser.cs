/*
 * Reads Oracle connection strings, whose data source is either a plain name or a parenthesized
 * descriptor, into the host and database of every ProfiledQueryInfo in a list.
 * ParseConnectionString splits the string itself instead of using DbConnectionStringBuilder.
 * ProcessConnectionStringSegment acts only on the data source key, and ExtractField searches the
 * descriptor recursively for a named field.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

#nullable enable

namespace Elrolix.Agent.Core.Utils;

public class OracleConnectionStringParser : ConnectionStringParser
{
    public static readonly ConnectionStringParser Instance = new OracleConnectionStringParser();

    public override void ParseConnectionString(List<ProfiledQueryInfo> queryInfo, string connectionString)
    {
        if (!string.IsNullOrEmpty(connectionString))
        {
            // Splits naively on ';' and '=', so values containing ';' are cut short; segments
            // without '=' are ignored. Spaces around the '=' are dropped.
            var segments = connectionString.Split(new[] {';'});

            foreach (var segment in segments)
            {
                var datum = segment.Split(new[] {"="}, 2, StringSplitOptions.None);
                if (datum.Length == 2)
                {
                    // Unlike the base class, this override ignores every key other than data
                    // source, including server and host.
                    ProcessConnectionStringSegment(queryInfo, datum[0].Trim().ToLowerInvariant(), datum[1].Trim());
                }
            }
        }
    }

    /// <summary>
    /// A value containing '=' is read as a descriptor: HOST supplies the host and SERVICE_NAME the
    /// database, falling back to SID. A value without '=', such as myhost:1521/orcl, is stored
    /// whole as the database and leaves Host alone.
    /// </summary>
    public override void ProcessConnectionStringSegment(List<ProfiledQueryInfo> queryInfo, string key, string value)
    {
        if (key == "data source")
        {
            string? serviceName;
            string? host = null;
            if (value.Contains("="))
            {
                host = ExtractField(value, "host");
                serviceName = ExtractField(value, "service_name") ?? ExtractField(value, "sid");
            }
            else
            {
                serviceName = value;
            }

            // Empty results leave the existing values as they are instead of clearing them.
            if (!string.IsNullOrEmpty(host))
            {
                queryInfo.ForEach(q =>
                    q.Host = host);
            }

            if (!string.IsNullOrEmpty(serviceName))
            {
                queryInfo.ForEach(q =>
                    q.Database = serviceName);
            }
        }
    }

    /// <summary>
    /// Returns the first matching value, searching groups left to right. For
    /// (DESCRIPTION=(ADDRESS=(HOST=h))(CONNECT_DATA=(SERVICE_NAME=s))) with key service_name, the
    /// outer group gives DESCRIPTION=..., whose value splits into the ADDRESS and CONNECT_DATA
    /// groups. ADDRESS finds nothing, so CONNECT_DATA yields s.
    /// </summary>
    public string? ExtractField(string text, string key)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        if (text[0] == '(')
        {
            var nested = 0;
            var current = 1;

            // Walks balanced groups: each time a ')' returns depth to zero, the text inside that
            // group is searched, and the next group starts after the next '(', whatever lies
            // between the two.
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == '(')
                {
                    nested++;
                }
                else if (text[i] == ')')
                {
                    nested--;
                }

                if (nested == 0 && text[i] == ')')
                {
                    var value = ExtractField(text.Substring(current, i - current), key);
                    if (value != null)
                    {
                        return value;
                    }

                    current = text.IndexOf('(', i) + 1;
                }
            }

            return null;
        }

        if (text.Contains("="))
        {
            var current = 0;
            while (text[current] != '=')
            {
                current++;
            }

            // The text's key is trimmed and lowercased before comparing, so the key argument must
            // be lowercase; the value is returned as written, untrimmed.
            var keyValue = text.Substring(0, current).ToLowerInvariant().Trim();
            var valueValue = text.Substring(current + 1, text.Length - (current + 1));
            if (keyValue == key)
            {
                return valueValue;
            }

            return ExtractField(valueValue, key);
        }

        return null;
    }
}
