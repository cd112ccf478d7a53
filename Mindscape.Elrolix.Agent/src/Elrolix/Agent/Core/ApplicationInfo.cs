/*
 * Holds one application's identifier, its API key and when it last sent a trace.
 */
using System;

namespace Elrolix.Agent.Core
{
    public class ApplicationInfo
    {
        public string Identifier { get; set; } = default!;

        public string ApiKey { get; set; } = default!;

        public DateTime LastTraceSent { get; set; }
    }
}
