/*
 * Carries a process's exit code, standard output, standard error and a result string.
 */
namespace LensControlService.DfuExecution;

public sealed class ProcessResults
{
    public int exitCode = 0;
    public string stdOutput = "";
    public string stdError = "";
    public string result = "";
}
