/*
 * Holds operating system details as nullable strings; install and last boot times are kept as
 * already formatted text, not as dates.
 */
namespace PCInspection.Agent.Models;

public class OperatingSystemInfo
{
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? BuildNumber { get; set; }
    public string? Edition { get; set; }
    public string? Architecture { get; set; }
    public string? InstallDate { get; set; }
    public string? LastBootTime { get; set; }
    public string? SystemLanguage { get; set; }
    public string? WindowsDirectory { get; set; }
    public string? SystemDirectory { get; set; }
}
