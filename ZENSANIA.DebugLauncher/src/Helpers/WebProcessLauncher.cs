/*
 * Wraps an already resolved application start into a visible Windows PowerShell console that runs
 * it, merges its stderr into stdout, and records everything to a transcript log. The log is
 * written to launcher-logs under the app's working directory. -NoExit keeps the window open after
 * the app ends, so its exit message and log path stay readable. The script is passed as Base64 of
 * UTF-16LE via -EncodedCommand, so no command-line quoting applies to it.
 */
using ZENSANIA.DataTransfer.DTO.Common;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZENSANIA.DebugLauncher.Helpers;

/// <summary>
/// Launches a stable foreground PowerShell console that owns the Web process and its stdout/stderr.
/// </summary>
public static class WebProcessLauncher
{
    public static Result<ProcessStartInfo> CreateStartInfo(ProcessStartInfo application, Models.AppSettingsProfileType type)
    {
        try
        {
            string title = type == Models.AppSettingsProfileType.WebApi ? "LB Web API" : "LB Web Frontend";
            string logDirectory = Path.Combine(application.WorkingDirectory, "launcher-logs");
            Directory.CreateDirectory(logDirectory);
            // A millisecond timestamp plus a GUID makes each run's log name unique while still
            // sorting by start time.
            string logPath = Path.Combine(logDirectory, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}.log");
            // Each argument becomes a single-quoted PowerShell literal, so paths containing spaces
            // stay one argument after the call operator.
            string arguments = string.Join(" ", application.ArgumentList.Select(QuoteLiteral));
            string script =
$@"$Host.UI.RawUI.WindowTitle = {QuoteLiteral(title)}
try {{
    Start-Transcript -LiteralPath {QuoteLiteral(logPath)} -Force -ErrorAction Stop | Out-Null
    & {QuoteLiteral(application.FileName)} {arguments} 2>&1 | Out-Host
    $applicationExitCode = $LASTEXITCODE
    if ($applicationExitCode -ne 0) {{
        Write-Host ('{title} exited with code ' + $applicationExitCode + '.') -ForegroundColor Red
    }} else {{
        Write-Host '{title} stopped.'
    }}
}} catch {{
    Write-Error $_
}} finally {{
    Stop-Transcript -ErrorAction SilentlyContinue | Out-Null
    Write-Host {QuoteLiteral("Log: " + logPath)}
}}";
            // Encoding.Unicode is UTF-16LE, the encoding -EncodedCommand expects.
            string encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    "WindowsPowerShell", "v1.0", "powershell.exe"),
                WorkingDirectory = application.WorkingDirectory,
                UseShellExecute = true
            };
            startInfo.ArgumentList.Add("-NoLogo");
            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-NoExit");
            startInfo.ArgumentList.Add("-EncodedCommand");
            startInfo.ArgumentList.Add(encodedScript);
            return new Ok<ProcessStartInfo>(startInfo);
        }
        catch (Exception exception)
        {
            return new Error<ProcessStartInfo>(exception);
        }
    }

    /// <summary>
    /// Doubles embedded single quotes, which is PowerShell's escape inside single-quoted strings;
    /// for example, it's becomes 'it''s'.
    /// </summary>
    private static string QuoteLiteral(string value) => "'" + value.Replace("'", "''") + "'";
}
