/*
 * Turns profiled StackExchange.Redis command calls in a trace into query records. The method name
 * is mapped to a Redis command word, and the first argument's value becomes the key. The original
 * call is swapped for a ProfiledQueryCall that points at a new ProfiledQueryInfo. To fill in host
 * and database, Transform follows instance ids back from the command to the GetDatabase call that
 * returned its database object, then to the GetConfiguration, Connect or ConnectAsync call behind
 * that connection, possibly through a ConfigurationOptions Parse call. Configuration strings that
 * are found are rewritten in place to hold only host and database, and configuration objects on
 * connect calls are emptied first.
 */
using Elrolix.Agent.Core.Utils;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.Base;
using System.Linq;
using System.Collections.Generic;
using System;

namespace Mindscape.Elrolix.Agent.Transformers.Services
{
    /// <summary>
    /// Trace transformer for command calls. All matching between calls uses instance ids, return
    /// values and timestamps of calls already held in the context, so results depend on those calls
    /// having been recorded.
    /// </summary>
    public class ExtractStackExchangeRedisQueries : RedisBase, ITraceTransformer
    {
        // https://github.com/StackExchange/StackExchange.Redis/blob/main/StackExchange.Redis/APITypes/RedisCommand.cs
        public enum StackExchangeRedisCommand
        {
            /// <summary>
            /// Member names are written verbatim into CommandText through ToString, so renaming a
            /// member changes the query text seen in traces. UNKNOWN is the value
            /// GetCommandFromMethodName returns for any method name it does not map, and Transform
            /// stops on it.
            /// </summary>
            APPEND,
            ASKING,
            AUTH,
            BGREWRITEAOF,
            BGSAVE,
            BITCOUNT,
            BITOP,
            BITPOS,
            BLPOP,
            BRPOP,
            BRPOPLPUSH,
            CLIENT,
            CLUSTER,
            CONFIG,
            DBSIZE,
            DEBUG,
            DECR,
            DECRBY,
            DEL,
            DISCARD,
            DUMP,
            ECHO,
            EVAL,
            EVALSHA,
            EXEC,
            EXISTS,
            EXPIRE,
            EXPIREAT,
            FLUSHALL,
            FLUSHDB,
            GEOADD,
            GEODIST,
            GEOHASH,
            GEOPOS,
            GEORADIUS,
            GEORADIUSBYMEMBER,
            GET,
            GETBIT,
            GETRANGE,
            GETSET,
            HDEL,
            HEXISTS,
            HGET,
            HGETALL,
            HINCRBY,
            HINCRBYFLOAT,
            HKEYS,
            HLEN,
            HMGET,
            HMSET,
            HSCAN,
            HSET,
            HSETNX,
            HVALS,
            INCR,
            INCRBY,
            INCRBYFLOAT,
            INFO,
            KEYS,
            LASTSAVE,
            LINDEX,
            LINSERT,
            LLEN,
            LPOP,
            LPUSH,
            LPUSHX,
            LRANGE,
            LREM,
            LSET,
            LTRIM,
            MGET,
            MIGRATE,
            MONITOR,
            MOVE,
            MSET,
            MSETNX,
            MULTI,
            OBJECT,
            PERSIST,
            PEXPIRE,
            PEXPIREAT,
            PFADD,
            PFCOUNT,
            PFMERGE,
            PING,
            PSETEX,
            PSUBSCRIBE,
            PTTL,
            PUBLISH,
            PUBSUB,
            PUNSUBSCRIBE,
            QUIT,
            RANDOMKEY,
            READONLY,
            READWRITE,
            RENAME,
            RENAMENX,
            RESTORE,
            RPOP,
            RPOPLPUSH,
            RPUSH,
            RPUSHX,
            SADD,
            SAVE,
            SCAN,
            SCARD,
            SCRIPT,
            SDIFF,
            SDIFFSTORE,
            SELECT,
            SENTINEL,
            SET,
            SETBIT,
            SETEX,
            SETNX,
            SETRANGE,
            SHUTDOWN,
            SINTER,
            SINTERSTORE,
            SISMEMBER,
            SLAVEOF,
            SLOWLOG,
            SMEMBERS,
            SMOVE,
            SORT,
            SPOP,
            SRANDMEMBER,
            SREM,
            STRLEN,
            SUBSCRIBE,
            SUNION,
            SUNIONSTORE,
            SSCAN,
            SYNC,
            TIME,
            TTL,
            TYPE,
            UNSUBSCRIBE,
            UNWATCH,
            WATCH,
            // Redis Stream
            XACK,
            XADD,
            XCLAIM,
            XDEL,
            XGROUP,
            XINFO,
            XLEN,
            XPENDING,
            XRANGE,
            XREAD,
            XREADGROUP,
            XREVRANGE,
            XTRIM,
            ZADD,
            ZCARD,
            ZCOUNT,
            ZINCRBY,
            ZINTERSTORE,
            ZLEXCOUNT,
            ZRANGE,
            ZRANGEBYLEX,
            ZRANGEBYSCORE,
            ZRANK,
            ZREM,
            ZREMRANGEBYLEX,
            ZREMRANGEBYRANK,
            ZREMRANGEBYSCORE,
            ZREVRANGE,
            ZREVRANGEBYSCORE,
            ZREVRANK,
            ZSCAN,
            ZSCORE,
            ZUNIONSTORE,
            UNKNOWN
        }

        /// <summary>
        /// Selects calls by their recorded class name alone, compared with a name held in the base
        /// class. Transform relies on this filter: it treats the method name as a command and the
        /// call's instance id as the database object's id.
        /// </summary>
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == StackExchangeCommmandClassName;
        }

        /// <summary>
        /// Runs in a fixed order: scrub connect arguments, resolve the command, build the query
        /// info and add it, link instance ids to find host and database, and last swap the call.
        /// Host and database are assigned on profiledQueryInfo after it has been added to the
        /// trace.
        /// </summary>
        public void Transform(MethodPair method, ITransformerContext context)
        {
            // Fetched once and reused for scrubbing, the GetDatabase lookup, the connect lookup
            // and the multiplexer check.
            var connectionCalls = context.GetByClassName(StackExchangeConnectionClassName);
            // Parse calls are needed only when a connect call was given an options object instead
            // of a configuration string.
            var configurationParseCalls = context.GetByClassName("StackExchange.Redis.ConfigurationOptions");
            // This runs before the UNKNOWN check, so configuration objects on Connect calls (all but
            // a bare instance id) are blanked on every handled call, even when the command itself
            // is not turned into a query.
            RemoveUnsafeConfigurationObjects(connectionCalls);
            // The helper strips an "Async" suffix first, so StringGet and StringGetAsync yield the
            // same command.
            var command = GetCommandFromMethodName(method.MethodInfo.MethodName);

            // For an unmapped name no query info is added and the original call stays in the trace
            // unchanged.
            if (command == StackExchangeRedisCommand.UNKNOWN)
            {
                return;
            }

            // Stays null when no usable key is found, which leaves the command text as the bare
            // command word.
            string key = null;

            // Requires at least one argument with at least one value. The entries of the first
            // argument are themselves VariableInfo objects that hold the actual key values.
            if (method.Call.Arguments != null && method.Call.Arguments.Count > 0 && method.Call.Arguments[0].Values.Count > 0)
            {
                var keyArgument = (VariableInfo)method.Call.Arguments[0].Values[0];
                if (keyArgument == null || keyArgument.Values.Count == 0)
                {
                    // Fallback only for exactly two entries: when the first is null or empty, the
                    // second is tried. With three or more entries, no fallback happens.
                    if (method.Call.Arguments[0].Values.Count == 2)
                    {
                        keyArgument = (VariableInfo)method.Call.Arguments[0].Values[1];
                    }
                }

                // Only a single-valued key is used. Example: values ["user:1"] give key "user:1",
                // while ["a","b"] leave key null.
                if (keyArgument != null && keyArgument.Values.Count == 1)
                {
                    key = keyArgument.Values[0].ToString();
                }
            }

            // "0" and "Unknown" remain whenever no connection or configuration can be linked to
            // this command.
            var profiledQueryInfo = new ProfiledQueryInfo
            {
                Provider = ProviderName,
                Database = "0",
                Host = "Unknown"
            };

            // Example: command HGET with key "user:1" gives "HGET user:1"; a null or empty key
            // gives just "HGET".
            if (!string.IsNullOrEmpty(key))
            {
                profiledQueryInfo.CommandText = command.ToString() + " " + key;
            }
            else
            {
                profiledQueryInfo.CommandText = command.ToString();
            }

            context.Trace.Add(profiledQueryInfo);

            // Copies parent, timestamp and duration from the original call so the replacement
            // takes its place in the call tree. QueryId ties it to the info added above.
            var profiledQueryCall = new ProfiledQueryCall
            {
                QueryId = profiledQueryInfo.QueryId,
                ParentId = method.Call.ParentId,
                Timestamp = method.Call.Timestamp,
                Duration = method.Call.Duration,
            };

            // An instance id of 0 means no database object was recorded, so the whole lookup is
            // skipped and the defaults stay.
            if (method.Call.InstanceId > 0)
            {
                MethodPair associatedGetDbCall = null;
                if (connectionCalls != null && connectionCalls.Count > 0)
                {
                    // Candidates are GetDatabase calls at or before the command that returned a
                    // single value. LastOrDefault takes the last match in collection order, which
                    // is not necessarily the one with the latest timestamp.
                    associatedGetDbCall = connectionCalls
                        .Where(p => p.Call.Timestamp <= method.Call.Timestamp &&
                                    p.MethodInfo.MethodName == StackExchangeGetDatabaseMethodName &&
                                    p.Call.ReturnValue != null &&
                                    p.Call.ReturnValue.Values.Count == 1)
                        .LastOrDefault(p =>
                        {
                            var returnValue = p.Call.ReturnValue.Values[0];
                            // An int return value is widened through a cast; any other value is
                            // unboxed as long. Example: int 12 becomes 12UL and is compared with
                            // the command's instance id.
                            var databaseInstanceId = returnValue is int ? (ulong)(int)returnValue : (ulong)(long)returnValue;
                            return databaseInstanceId == method.Call.InstanceId; // Must match the db of the command that is being profiled!
                        });
                }

                if (associatedGetDbCall != null)
                {
                    // First choice: a GetConfiguration call on the same connection instance as the
                    // GetDatabase call, at or before it, whose return value holds a usable string.
                    // Ties are resolved by latest timestamp.
                    var connectInvocation = connectionCalls
                        .Where(p => p.MethodInfo.MethodName == StackExchangeGetConfigurationMethodName && p.Call.InstanceId == associatedGetDbCall.Call.InstanceId && p.Call.Timestamp <= associatedGetDbCall.Call.Timestamp && FindConfigurationArgument(p, configurationParseCalls) != null)
                        .OrderByDescending(p => p.Call.Timestamp)
                        .FirstOrDefault();

                    // These candidates are not yet tied to the connection; they are any Connect or
                    // ConnectAsync calls before GetDatabase with a resolvable configuration. The
                    // list is materialized because it is searched, counted and indexed below.
                    var connectInvocations = connectionCalls
                        .Where(p => IsConnectMethod(p.MethodInfo.MethodName) && p.Call.Timestamp <= associatedGetDbCall.Call.Timestamp && FindConfigurationArgument(p, configurationParseCalls) != null)
                        .ToList();

                    if (connectInvocation == null)
                    {
                        // Second choice: the last connect call that either returned the
                        // connection's id itself or has, among its descendants, a
                        // CreateMultiplexer call that returned that id.
                        connectInvocation = connectInvocations
                            .LastOrDefault(p => ReturnValueMatchesInstance(p, associatedGetDbCall.Call.InstanceId) ||
                                                CreatedMultiplexerMatchesInstance(p, associatedGetDbCall.Call.InstanceId, connectionCalls, context));
                    }

                    // Last resort: a single connect call with configuration is assumed to be the
                    // one. With two or more and no match, none is chosen and the defaults remain.
                    if (connectInvocation == null && connectInvocations.Count == 1)
                    {
                        connectInvocation = connectInvocations[0];
                    }

                    // Returns null when connectInvocation is null, so all three misses end here
                    // without further checks.
                    var configurationArgument = FindConfigurationArgument(connectInvocation, configurationParseCalls);

                    if (configurationArgument != null)
                    {
                        // A null first value yields a null string, which is passed to the parser
                        // as is.
                        var configuration = configurationArgument.Values[0]?.ToString();
                        // On success, the stored string is replaced so that only host and database
                        // stay in the trace. Example: host "h:6379" with database "2" becomes
                        // "h:6379,defaultDatabase=2"; with no database it becomes "h:6379".
                        if (RedisConfigurationParser.TryParse(configuration, out var parsedHost, out var parsedDatabase))
                        {
                            profiledQueryInfo.Host = parsedHost;
                            configurationArgument.Values[0] = string.IsNullOrEmpty(parsedDatabase) ? parsedHost : parsedHost + ",defaultDatabase=" + parsedDatabase;
                            if (!string.IsNullOrEmpty(parsedDatabase))
                            {
                                profiledQueryInfo.Database = parsedDatabase;
                            }
                        }
                        else
                        {
                            // An unparseable configuration is blanked entirely, and Host stays
                            // "Unknown".
                            configurationArgument.Values[0] = string.Empty;
                        }

                        // If we have a GetDatabase call instance, set the database name
                        if (associatedGetDbCall.Call.Arguments != null && associatedGetDbCall.Call.Arguments.Count == 1 && associatedGetDbCall.Call.Arguments[0].Values.Count > 0)
                        {
                            // An explicit GetDatabase argument overrides the parsed default. -1 is
                            // the library's default database, so it falls back to the parsed value
                            // or "0". Example: GetDatabase(-1) with defaultDatabase=3 gives "3";
                            // GetDatabase(5) gives "5". This step runs only when a configuration
                            // argument was found.
                            profiledQueryInfo.Database = associatedGetDbCall.Call.Arguments[0].Values[0].ToString();
                            if (profiledQueryInfo.Database == "-1")
                            {
                                profiledQueryInfo.Database = string.IsNullOrEmpty(parsedDatabase) ? "0" : parsedDatabase;
                            }
                        }
                    }
                }
            }

            // Reached only for mapped commands. The original command call is removed and the query
            // call takes its place.
            context.Trace.Remove(method.Call);
            context.Trace.Add(profiledQueryCall);
        }

        /// <summary>
        /// True only when the call returned exactly one value that is a positive int or long equal
        /// to instanceId. Example: return 7 against id 7 gives true; a return of 0 or -1 never
        /// matches. Used for Parse, connect and CreateMultiplexer calls.
        /// </summary>
        private static bool ReturnValueMatchesInstance(MethodPair method, ulong instanceId)
        {
            if (method.Call.ReturnValue?.Values.Count != 1)
            {
                return false;
            }

            switch (method.Call.ReturnValue.Values[0])
            {
                case int value:
                    return value > 0 && value == (long)instanceId;
                case long value:
                    return value > 0 && value == (long)instanceId;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Both names are constants from the base class; the comparison is exact.
        /// </summary>
        private static bool IsConnectMethod(string methodName)
        {
            return methodName == StackExchangeConnectMethodName || methodName == StackExchangeConnectAsyncMethodName;
        }

        private static void RemoveUnsafeConfigurationObjects(IEnumerable<MethodPair> connectionCalls)
        {
            if (connectionCalls == null)
            {
                return;
            }

            // Only Connect and ConnectAsync calls are scrubbed. A configuration object argument is
            // emptied and recorded as Null so that none of its contents reach the trace; one that
            // holds only its instance id is kept, as that id leads to its Parse call.
            foreach (var connect in connectionCalls.Where(call => IsConnectMethod(call.MethodInfo.MethodName)))
            {
                var configurationArgument = connect.Call.Arguments?.FirstOrDefault(argument =>
                    argument.Name == "configuration" && argument.Type == VariableType.Object);

                // GetInstanceId gives 0 when the argument has no values, several values, or a
                // first value that is not a positive int or long. Those arguments are cleared on
                // the object held in the context itself, so the change is seen by anything that
                // reads these calls later.
                if (configurationArgument != null && GetInstanceId(configurationArgument) == 0)
                {
                    configurationArgument.Clear();
                    configurationArgument.ClassName = null;
                    configurationArgument.Type = VariableType.Null;
                }
            }
        }

        /// <summary>
        /// Returns the stored VariableInfo itself rather than a copy of its string, because
        /// Transform overwrites Values[0] on it. Transform also uses a non-null result as a test
        /// that a call has a usable configuration.
        /// </summary>
        private static VariableInfo FindConfigurationArgument(MethodPair connectCall, IEnumerable<MethodPair> configurationParseCalls)
        {
            if (connectCall == null)
            {
                return null;
            }

            // GetConfiguration calls carry the configuration as their return value, so only a
            // string return with at least one value counts.
            if (connectCall.MethodInfo.MethodName == StackExchangeGetConfigurationMethodName)
            {
                return connectCall.Call.ReturnValue is { Type: VariableType.String, Values.Count: > 0 } ? connectCall.Call.ReturnValue : null;
            }

            // Direct case: the connect call was given the configuration as a non-null string.
            var configurationArgument = connectCall.Call.Arguments?
                .FirstOrDefault(argument =>
                    argument.Name == "configuration" &&
                    argument.Type == VariableType.String &&
                    argument.Values.Count > 0 &&
                    argument.Values[0] != null);

            if (configurationArgument != null)
            {
                return configurationArgument;
            }

            // Otherwise the argument is taken as an options object. Its instance id, which
            // scrubbing leaves in place, links it to the Parse call that created it.
            var options = connectCall.Call.Arguments?.FirstOrDefault(argument => argument.Name == "configuration");
            var optionsId = GetInstanceId(options);
            if (optionsId == 0 || configurationParseCalls == null)
            {
                return null;
            }

            // Takes the latest Parse call at or before the connect call that returned this options
            // object. Candidates without a non-null string configuration argument are passed over
            // by the final FirstOrDefault.
            return configurationParseCalls
                .Where(candidate =>
                    candidate.MethodInfo.MethodName == "Parse" &&
                    candidate.Call.Timestamp <= connectCall.Call.Timestamp &&
                    ReturnValueMatchesInstance(candidate, optionsId))
                .OrderByDescending(candidate => candidate.Call.Timestamp)
                .Select(candidate => candidate.Call.Arguments?.FirstOrDefault(argument =>
                    argument.Name == "configuration" &&
                    argument.Type == VariableType.String &&
                    argument.Values.Count > 0 &&
                    argument.Values[0] != null))
                .FirstOrDefault(argument => argument != null);
        }

        /// <summary>
        /// A null argument also gives 0, since the null-conditional count is null and so is not
        /// equal to 1. Zero is the "no id" value for all callers.
        /// </summary>
        private static ulong GetInstanceId(VariableInfo argument)
        {
            if (argument?.Values.Count != 1)
            {
                return 0;
            }

            switch (argument.Values[0])
            {
                case int value when value > 0:
                    return (ulong)value;
                case long value when value > 0:
                    return (ulong)value;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Links a connect call to a connection it did not return directly. True when some
        /// CreateMultiplexer call returned instanceId and the connect call is among its ancestors,
        /// matched by call id. It walks the ancestors of each candidate, so its cost grows with the
        /// number of connection calls.
        /// </summary>
        private static bool CreatedMultiplexerMatchesInstance(MethodPair connectCall, ulong instanceId, IEnumerable<MethodPair> connectionCalls, ITransformerContext context)
        {
            return connectionCalls.Any(candidate =>
                candidate.MethodInfo.MethodName == StackExchangeCreateMultiplexerMethodName &&
                ReturnValueMatchesInstance(candidate, instanceId) &&
                context.GetAncestors(candidate).Any(ancestor => ancestor.Call.Id == connectCall.Call.Id));
        }

        /// <summary>
        /// Matches names exactly and with case. Several API names share one command, and any name
        /// not listed gives UNKNOWN.
        /// </summary>
        public StackExchangeRedisCommand GetCommandFromMethodName(string methodName)
        {
            // Strips the five-character suffix. Example: "HashGetAsync", 12 characters, becomes
            // "HashGet", which maps to HGET.
            if (methodName.EndsWith("Async"))
            {
                methodName = methodName.Substring(0, methodName.Length - 5);
            }

            switch (methodName)
            {
                // Geo
                case "GeoAdd": return StackExchangeRedisCommand.GEOADD;
                case "GeoDistance": return StackExchangeRedisCommand.GEODIST;
                case "GeoHash": return StackExchangeRedisCommand.GEOHASH;
                case "GeoPosition": return StackExchangeRedisCommand.GEOPOS;
                case "GeoRadius": return StackExchangeRedisCommand.GEORADIUS;
                // Redis stores geo members in a sorted set, so removing one is reported as ZREM.
                case "GeoRemove": return StackExchangeRedisCommand.ZREM;

                // Hash
                case "HashIncrement":
                // Increment and decrement both use HINCRBY; a decrement is an increment by a
                // negative amount.
                case "HashDecrement": return StackExchangeRedisCommand.HINCRBY;
                case "HashDelete": return StackExchangeRedisCommand.HDEL;
                case "HashExists": return StackExchangeRedisCommand.HEXISTS;
                case "HashGet": return StackExchangeRedisCommand.HGET;
                case "HashGetAll": return StackExchangeRedisCommand.HGETALL;
                case "HashKeys": return StackExchangeRedisCommand.HKEYS;
                case "HashLength": return StackExchangeRedisCommand.HLEN;
                case "HashScan": return StackExchangeRedisCommand.HSCAN;
                case "HashSet": return StackExchangeRedisCommand.HSET;
                case "HashValues": return StackExchangeRedisCommand.HVALS;

                // HyperLogLog
                case "HyperLogLogAdd": return StackExchangeRedisCommand.PFADD;
                case "HyperLogLogLength": return StackExchangeRedisCommand.PFCOUNT;
                case "HyperLogLogMerge": return StackExchangeRedisCommand.PFMERGE;

                // Key
                case "KeyDelete": return StackExchangeRedisCommand.DEL;
                case "KeyDump": return StackExchangeRedisCommand.DUMP;
                case "KeyExists": return StackExchangeRedisCommand.EXISTS;
                case "KeyExpire": return StackExchangeRedisCommand.EXPIRE;
                case "KeyMigrate": return StackExchangeRedisCommand.MIGRATE;
                case "KeyMove": return StackExchangeRedisCommand.MOVE;
                case "KeyPersist": return StackExchangeRedisCommand.PERSIST;
                case "KeyRandom": return StackExchangeRedisCommand.RANDOMKEY;
                case "KeyRename": return StackExchangeRedisCommand.RENAME;
                case "KeyRestore": return StackExchangeRedisCommand.RESTORE;
                case "KeyTimeToLive": return StackExchangeRedisCommand.TTL;
                case "KeyType": return StackExchangeRedisCommand.TYPE;

                // List
                case "ListGetByIndex": return StackExchangeRedisCommand.LINDEX;
                case "ListInsertBefore":
                case "ListInsertAfter": return StackExchangeRedisCommand.LINSERT;
                case "ListLeftPop": return StackExchangeRedisCommand.LPOP;
                case "ListLeftPush": return StackExchangeRedisCommand.LPUSH;
                case "ListLength": return StackExchangeRedisCommand.LLEN;
                case "ListRange": return StackExchangeRedisCommand.LRANGE;
                case "ListRemove": return StackExchangeRedisCommand.LREM;
                case "ListRightPop": return StackExchangeRedisCommand.RPOP;
                case "ListRightPopLeftPush": return StackExchangeRedisCommand.RPOPLPUSH;
                case "ListRightPush": return StackExchangeRedisCommand.RPUSH;
                case "ListSetByIndex": return StackExchangeRedisCommand.LSET;
                case "ListTrim": return StackExchangeRedisCommand.LTRIM;

                // PubSub
                case "Publish": return StackExchangeRedisCommand.PUBLISH;

                // Script
                case "ScriptEvaluate": return StackExchangeRedisCommand.EVAL;

                // Set
                case "SetAdd": return StackExchangeRedisCommand.SADD;
                case "SetContains": return StackExchangeRedisCommand.SISMEMBER;
                case "SetLength": return StackExchangeRedisCommand.SCARD;
                case "SetMembers": return StackExchangeRedisCommand.SMEMBERS;
                case "SetMove": return StackExchangeRedisCommand.SMOVE;
                case "SetPop": return StackExchangeRedisCommand.SPOP;
                case "SetRandomMembers":
                // Singular and plural forms both map to SRANDMEMBER, which takes an optional
                // count.
                case "SetRandomMember": return StackExchangeRedisCommand.SRANDMEMBER;
                case "SetRemove": return StackExchangeRedisCommand.SREM;
                case "SetScan": return StackExchangeRedisCommand.SSCAN;

                // SortedSet
                case "SortAndStore":
                case "Sort": return StackExchangeRedisCommand.SORT;
                case "SortedSetAdd": return StackExchangeRedisCommand.ZADD;
                case "SortedSetIncrement":
                case "SortedSetDecrement": return StackExchangeRedisCommand.ZINCRBY;
                case "SortedSetRangeByRank": return StackExchangeRedisCommand.ZRANGE;
                // With or without scores, both map to ZRANGE, so the command text does not show
                // whether scores were requested.
                case "SortedSetRangeByRankWithScores": return StackExchangeRedisCommand.ZRANGE;
                case "SortedSetRank": return StackExchangeRedisCommand.ZRANK;
                case "SortedSetRemove": return StackExchangeRedisCommand.ZREM;
                case "SortedSetRemoveRangeByRank": return StackExchangeRedisCommand.ZREMRANGEBYRANK;
                case "SortedSetRemoveRangeByScore": return StackExchangeRedisCommand.ZREMRANGEBYSCORE;
                case "SortedSetScan": return StackExchangeRedisCommand.ZSCAN;
                case "SortedSetScore": return StackExchangeRedisCommand.ZSCORE;

                // Stream
                case "StreamInfo":
                case "StreamGroupInfo":
                // Stream, group and consumer info all report as XINFO, without the subcommand.
                case "StreamConsumerInfo": return StackExchangeRedisCommand.XINFO;
                case "StreamDelete": return StackExchangeRedisCommand.XDEL;
                case "StreamLength": return StackExchangeRedisCommand.XLEN;
                case "StreamPending":
                case "StreamPendingMessages": return StackExchangeRedisCommand.XPENDING;
                case "StreamRange": return StackExchangeRedisCommand.XRANGE;
                case "StreamRead": return StackExchangeRedisCommand.XREAD;
                case "StreamReadGroup": return StackExchangeRedisCommand.XREADGROUP;
                case "StreamTrim": return StackExchangeRedisCommand.XTRIM;

                // String
                case "StringAppend": return StackExchangeRedisCommand.APPEND;
                case "StringBitCount": return StackExchangeRedisCommand.BITCOUNT;
                case "StringBitOperation": return StackExchangeRedisCommand.BITOP;
                case "StringBitPosition": return StackExchangeRedisCommand.BITPOS;
                // Decrement and increment map to the by-amount forms DECRBY and INCRBY, not DECR
                // and INCR.
                case "StringDecrement": return StackExchangeRedisCommand.DECRBY;
                case "StringGet":
                // StringGetWithExpiry is reported as a plain GET.
                case "StringGetWithExpiry": return StackExchangeRedisCommand.GET;
                case "StringGetBit": return StackExchangeRedisCommand.GETBIT;
                case "StringGetRange": return StackExchangeRedisCommand.GETRANGE;
                case "StringGetSet": return StackExchangeRedisCommand.GETSET;
                case "StringIncrement": return StackExchangeRedisCommand.INCRBY;
                case "StringLength": return StackExchangeRedisCommand.STRLEN;
                case "StringSet": return StackExchangeRedisCommand.SET;
                case "StringSetBit": return StackExchangeRedisCommand.SETBIT;
                case "StringSetRange": return StackExchangeRedisCommand.SETRANGE;

                // Any unlisted name, including one with a different casing, ends here and makes
                // Transform leave the call untouched.
                default: return StackExchangeRedisCommand.UNKNOWN;
            }
        }
    }
}
