namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// Why a trace was cut short; NotTerminated for traces that completed normally.
/// </summary>
public enum TerminationReason
{
    NotTerminated = 0,
    Unknown = 1,
    InvalidRequest = 2,
    OverflowError = 3
}
