/*
 * A pluggable debug handler: Handles tests whether the module serves a URI, and Handle produces
 * its text response using the given debug context.
 */
using System;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Configuration;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;

namespace Mindscape.Elrolix.Agent.Services.DebugModules;

public interface IDebugModule
{
    public bool Handles(Uri uri);
    public string Handle(Uri uri, DebugContext context);
}
