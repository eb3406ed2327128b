/*
 * Task states, sent as integers in task completion reports.
 */
namespace Terminal.Sdk.Models
{
    public enum TerminalTaskStatus
    {
        InProcess = 0,
        Success = 1,
        Failed = 2
    }
}
