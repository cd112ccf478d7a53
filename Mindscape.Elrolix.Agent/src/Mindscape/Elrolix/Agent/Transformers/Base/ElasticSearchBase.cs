/*
 * Holds the provider tag and the client, connection and request class and method names that
 * Elasticsearch transformers match against profiled frames. Three connection class names are kept
 * so that frames from any of those types match.
 */
namespace Mindscape.Elrolix.Agent.Transformers.Base
{
    public abstract class ElasticSearchBase
    {
        public const string ProviderName = "elasticsearch";
        internal const string ElasticSearchNetNamespace = "Elasticsearch.Net.";
        internal const string NestClientClassName = "Nest.ElasticClient";
        internal const string NestV1ConnectionClassName = "Elasticsearch.Net.Connection.HttpConnection";
        internal const string NestV2ConnectionClassName = "Elasticsearch.Net.HttpConnection";
        internal const string NestV6ConnectionClassName = "Elasticsearch.Net.HttpWebRequestConnection";
        internal const string RequestDataClassName = "Elasticsearch.Net.RequestData";
        internal const string CreateWebRequestMethodName = "CreateHttpWebRequest";
        internal const string CreateHttpRequestMessageMethodName = "CreateHttpRequestMessage";
    }
}
