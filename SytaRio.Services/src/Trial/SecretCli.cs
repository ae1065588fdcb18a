/*
 * Runs an external command with each argument passed separately, returning its standard output
 * only when it exits with code zero within the timeout. Every failure, including a start error, a
 * timeout or a nonzero exit, becomes null rather than an exception.
 */
using System.Diagnostics;

namespace SytaRio.Services.Trial;

/// <summary>
/// Argument-safe CLI wrapper. Always uses <see cref="ProcessStartInfo.ArgumentList"/>, never a
/// shell-concatenated string. Optional stdin text is written through redirected standard input.
/// </summary>
internal static class SecretCli
{
    public static string? Run(string fileName, string[] args, string? stdin = null, int timeoutMs = 5_000)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = stdin is not null,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (string a in args)
                psi.ArgumentList.Add(a);

            using var proc = Process.Start(psi);
            if (proc is null)
                return null;
            if (stdin is not null)
            {
                proc.StandardInput.Write(stdin);
                // Closing stdin signals end of input, so a child that reads until EOF can proceed.
                proc.StandardInput.Close();
            }
            // Output is drained before waiting, so a child filling its stdout pipe cannot stall
            // the wait.
            string output = proc.StandardOutput.ReadToEnd();
            if (!proc.WaitForExit(timeoutMs))
            {
                try { proc.Kill(entireProcessTree: true); } catch { /* swallow */ }
                return null;
            }
            // A nonzero exit discards any output captured.
            return proc.ExitCode == 0 ? output : null;
        }
        catch
        {
            return null;
        }
    }
}
