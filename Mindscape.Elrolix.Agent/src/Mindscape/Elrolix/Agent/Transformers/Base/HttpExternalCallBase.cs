/*
 * Holds the class and method names that HTTP external-call transformers match to find web request
 * creation and response calls.
 */
namespace Mindscape.Elrolix.Agent.Transformers.Base
{
    public abstract class HttpExternalCallBase
    {
        internal const string HttpRequestCreatorClassName = "System.Net.HttpRequestCreator";
        internal const string HttpRequestCreatorMethodName = "Create";
        internal const string HttpRequestClassName = "System.Net.HttpWebRequest";
        internal const string HttpRequestResponseMethodName = "GetResponse";
    }
}
