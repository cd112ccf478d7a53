/*
 * Processes connection strings using calls by instance id, all query infos, a transformer context,
 * and the command and connection class names.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.ConnectionString
{
    public interface IExtractConnectionString
    {
        void ProcessConnectionString(
            IEnumerable<MethodPair> callsByInstanceId,
            List<ProfiledQueryInfo> allQueryInfos,
            ITransformerContext context,
            string commandClassName,
            string connectionClassName);
    }
}
