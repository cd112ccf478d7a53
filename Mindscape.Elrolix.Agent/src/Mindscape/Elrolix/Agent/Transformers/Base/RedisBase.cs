/*
 * Holds the provider tag, a query text length limit, and the client, factory, connection and
 * method names that Redis transformers match against profiled frames for two Redis client
 * libraries.
 */
namespace Mindscape.Elrolix.Agent.Transformers.Base
{
    public abstract class RedisBase
    {
        /// <summary>
        /// As a public const, this value is compiled into any code that reads it.
        /// </summary>
        public const int MaximumRedisQueryTextLength = 1024;

        /// <summary>
        /// Unlike the constants, ProviderName is a public instance field, so each derived instance
        /// carries its own copy and can change it.
        /// </summary>
        public string ProviderName = "redis";
        internal const string ServiceStackCommandClassName = "ServiceStack.Redis.RedisNativeClient";
        internal const string ServiceStackCommandMethodName = "SendCommand";
        internal const string ServiceStackCacheClientFactoryClassName = "ServiceStack.Redis.RedisCacheClientFactory";
        internal const string ServiceStackClientFactoryClassName = "ServiceStack.Redis.RedisClientFactory";
        internal const string ServiceStackClientFactoryMethodName = "CreateRedisClient";

        internal const string StackExchangeCommmandClassName = "StackExchange.Redis.RedisDatabase";
        internal const string StackExchangeConnectionClassName = "StackExchange.Redis.ConnectionMultiplexer";
        internal const string StackExchangeConnectMethodName = "Connect";
        internal const string StackExchangeConnectAsyncMethodName = "ConnectAsync";
        internal const string StackExchangeCreateMultiplexerMethodName = "CreateMultiplexer";
        internal const string StackExchangeGetDatabaseMethodName = "GetDatabase";
        internal const string StackExchangeGetConfigurationMethodName = "get_Configuration";
    }
}
