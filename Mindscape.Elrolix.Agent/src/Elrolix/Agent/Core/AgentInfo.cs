/*
 * Holds an agent's identity and keys: AgentId defaults to a new GUID string for each instance, and
 * Applications starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace Elrolix.Agent.Core
{
    public class AgentInfo
    {
        public string AgentId { get; set; } = Guid.NewGuid().ToString();

        public string DefaultApiKey { get; set; } = default!;

        public List<ApplicationInfo> Applications { get; set; } = new List<ApplicationInfo>();
    }
}
