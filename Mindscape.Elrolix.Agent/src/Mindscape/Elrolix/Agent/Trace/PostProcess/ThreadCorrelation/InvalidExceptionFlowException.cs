/*
 * Exception type that carries only a message, used for an invalid exception flow.
 */
using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public sealed class InvalidExceptionFlowException(string message) : Exception(message);
