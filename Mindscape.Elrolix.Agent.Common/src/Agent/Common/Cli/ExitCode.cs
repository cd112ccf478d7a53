/*
 * Exit codes for command-line commands: zero is success, and each nonzero value names a failure
 * kind.
 */
namespace Mindscape.Elrolix.Agent.Common.Cli;

public enum ExitCode
{
    Success = 0,
    GeneralError = 1,
    NonPrivilegedUser = 2,
    InvalidParameter = 10,
    CannotProfileSpecifiedProcessType = 20,
    ProcessNotFound = 30,
    FailedToConnectToAgentProcess = 40,
    FailedToConnectToElrolixApi = 50,
    ElrolixApiNotAuthorized = 60
}
