/*
 * Runs exiftool as a child process to read and write image metadata. The executable is found once,
 * lazily, by probing candidates with "-ver". If none is found, ReadAsync returns null and
 * WriteAsync returns false. ReadAsync asks for JSON output and flattens the first object into a
 * case-insensitive string dictionary. WriteAsync puts its options, assignments and target path in
 * a temporary UTF-8 args file passed with -@. Both run through RunAsync, which reads stdout and
 * stderr together and turns any exception into null.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace SytaRio.Services.ExifTool;

/// <summary>
/// Abstraction over exiftool reads and writes, implemented by ExifToolService.
/// </summary>
public interface IExifToolService
{
    bool IsAvailable { get; }
    string? ExecutablePath { get; }

    /// <summary>
    /// Reads the named tag values from <paramref name="filePath"/> via one exiftool process. Returns null if exiftool
    /// is unavailable or the invocation fails so the caller can fall back to another metadata path.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>?> ReadAsync(string filePath, IReadOnlyList<string>? tags = null, CancellationToken ct = default);

    /// <summary>
    /// Writes the given tag→value pairs in one exiftool invocation. Returns false when exiftool is unavailable or fails.
    /// </summary>
    Task<bool> WriteAsync(string filePath, IReadOnlyList<(string Tag, string Value)> assignments, CancellationToken ct = default);
}

/// <summary>
/// Thin wrapper around an exiftool child process. Discovery order:
/// SYTARIO_EXIFTOOL_PATH, then an exiftool folder next to the app, then the app folder itself,
/// then anything on PATH. The resolved path is cached.
/// </summary>
public sealed class ExifToolService : IExifToolService
{
    /// <summary>
    /// Matches the '\n' that FlattenValue uses to join JSON arrays and that the adapter's ReadValue
    /// splits on.
    /// </summary>
    public const string ListSeparator = "\n";

    /// <summary>
    /// Also used as the bare command name when falling back to a PATH search.
    /// </summary>
    private static readonly string ExeName = OperatingSystem.IsWindows() ? "exiftool.exe" : "exiftool";
    private readonly ILogger<ExifToolService> logger;
    /// <summary>
    /// ExecutionAndPublication makes Resolve, which starts processes, run once even under
    /// concurrent first access. Its result, including null, is kept for the instance's lifetime.
    /// </summary>
    private readonly Lazy<string?> resolved;
    /// <summary>
    /// Set on the first IsAvailable call so that later calls skip the log message.
    /// </summary>
    private bool availabilityLogged;

    public ExifToolService(ILogger<ExifToolService> logger)
    {
        this.logger = logger;
        resolved = new Lazy<string?>(Resolve, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// The first access triggers resolution. When exiftool is found only on PATH, the value is the
    /// bare name, not a full path.
    /// </summary>
    public string? ExecutablePath => resolved.Value;

    public bool IsAvailable
    {
        get
        {
            var available = resolved.Value is not null;
            if (!availabilityLogged)
            {
                availabilityLogged = true;
                if (available)
                    logger.LogInformation("[EXIFTOOL] found at {Path}. TIFF metadata read/write enabled.", resolved.Value);
                else
                    logger.LogInformation("[EXIFTOOL] not found. TIFF metadata read/write is degraded (files left read-only).");
            }

            return available;
        }
    }

    private static string? Resolve()
    {
        var candidates = new List<string>();
        var env = Environment.GetEnvironmentVariable("SYTARIO_EXIFTOOL_PATH");
        // An empty or whitespace-only variable is ignored. A set path that does not exist is
        // skipped by the File.Exists check below.
        if (!string.IsNullOrWhiteSpace(env))
            candidates.Add(env);
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "exiftool", ExeName));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, ExeName));
        foreach (var path in candidates)
            if (File.Exists(path) && ProbeVersion(path))
                return path;

        // The bare name has no File.Exists check. Whether Process.Start can launch it from PATH
        // decides the result.
        return ProbeVersion(ExeName) ? ExeName : null;
    }

    /// <summary>
    /// Succeeds only on exit code 0 with output whose first non-space character is a digit. A start
    /// failure or any other exception returns false.
    /// </summary>
    private static bool ProbeVersion(string exe)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                ArgumentList = { "-ver" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            if (process is null)
                return false;
            // Output is read to the end first, then the process gets up to 5 seconds to exit
            // before it is killed.
            var stdout = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(entireProcessTree: true); } catch { /* best effort */ }

                return false;
            }

            return process.ExitCode == 0
                && stdout.TrimStart().Length > 0
                && char.IsDigit(stdout.TrimStart()[0]);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when no executable was resolved, the run fails, the exit code is non-zero, the
    /// output is blank, the JSON is not a non-empty array, or parsing throws.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> ReadAsync(string filePath, IReadOnlyList<string>? tags = null, CancellationToken ct = default)
    {
        var exe = resolved.Value;
        if (exe is null) return null;

        // -charset UTF8 keeps accented/Cyrillic metadata intact through the std IO pipe on Windows.
        var args = new List<string>
        {
            "-json", "-s", "-n", "-struct", "-charset", "UTF8",
        };
        // Each requested tag becomes a "-Tag" argument. With a null or empty list, no tag
        // arguments are passed and exiftool reports every tag.
        if (tags is not null && tags.Count > 0)
            foreach (var tag in tags)
                args.Add($"-{tag}");
        // "--" ends the options, so a path starting with '-' is not read as an option.
        args.Add("--");
        args.Add(filePath);

        var result = await RunAsync(exe, args, stdin: null, ct).ConfigureAwait(false);
        if (result is null || result.Value.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Value.StdOut))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(result.Value.StdOut);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return null;
            // Only one file is passed, so only the first array element is used.
            var element = doc.RootElement[0];
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in element.EnumerateObject())
            {
                // SourceFile holds the file path, not a metadata tag.
                if (string.Equals(prop.Name, "SourceFile", StringComparison.OrdinalIgnoreCase))
                    continue;
                dict[prop.Name] = FlattenValue(prop.Value);
            }

            return dict;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to parse exiftool JSON for {FilePath}", filePath);

            return null;
        }
    }

    public async Task<bool> WriteAsync(string filePath, IReadOnlyList<(string Tag, string Value)> assignments, CancellationToken ct = default)
    {
        var exe = resolved.Value;
        // An empty assignment list returns false without starting exiftool.
        if (exe is null || assignments.Count == 0) return false;

        // Assignments and the target file go in a UTF-8 args file (-@) rather than on the command line.
        var argLines = new List<string>
        {
            "-overwrite_original",
            "-m", // ignore minor warnings
            "-charset", "UTF8",
            "-charset", "filename=UTF8",
            "-codedcharacterset=utf8", // IPTC-IIM only: marks the segment as UTF-8
        };
        foreach (var (tag, value) in assignments)
        {
            // The args file holds one argument per line, so CR is removed and LF becomes a space.
            // "a\r\nb" is written as "a b", and an empty value gives "-Tag=", which deletes the
            // tag.
            var normalized = (value ?? string.Empty).Replace("\r", string.Empty).Replace("\n", " ");
            argLines.Add($"-{tag}={normalized}");
        }

        argLines.Add("--");
        argLines.Add(filePath);

        // A GUID in the name gives each call its own args file, so concurrent writes do not
        // collide.
        var argFile = Path.Combine(Path.GetTempPath(), $"ic-exiftool-{Guid.NewGuid():N}.args");
        try
        {
            // Written without a byte-order mark, with a final newline ending the last line.
            // Cancellation at this step propagates to the caller instead of returning false.
            await File.WriteAllTextAsync(argFile, string.Join('\n', argLines) + "\n", new System.Text.UTF8Encoding(false), ct).ConfigureAwait(false);
            var result = await RunAsync(exe!, ["-@", argFile], stdin: null, ct).ConfigureAwait(false);
            // Null means the process could not start or threw; RunAsync has already logged this.
            if (result is null)
                return false;

            if (result.Value.ExitCode != 0)
            {
                logger.LogWarning("exiftool write failed for {FilePath}. exit={Exit} stderr={Err}", filePath, result.Value.ExitCode, result.Value.StdErr);

                return false;
            }

            return true;
        }
        finally
        {
            // Runs whether the write succeeds, fails or throws.
            try { File.Delete(argFile); } catch { /* best-effort cleanup of a temp args file */ }
        }
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.5 stays "1.5" regardless of culture. Arrays are
    /// joined recursively with '\n', so ["a","b"] becomes "a\nb". Objects from -struct come out as
    /// raw JSON.
    /// </summary>
    private static string FlattenValue(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString() ?? string.Empty,
        JsonValueKind.Number => element.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Array => string.Join('\n', element.EnumerateArray().Select(FlattenValue)),
        JsonValueKind.Null => string.Empty,
        _ => element.GetRawText(),
    };

    /// <summary>
    /// Returns null if the process cannot start or if anything throws, including an
    /// OperationCanceledException from ct.
    /// </summary>
    private async Task<(int ExitCode, string StdOut, string StdErr)?> RunAsync(string exe, IReadOnlyList<string> args, string? stdin, CancellationToken ct)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = exe,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = stdin is not null,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
            };
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);

            using var process = Process.Start(startInfo);
            if (process is null) return null;

            if (stdin is not null)
            {
                await process.StandardInput.WriteAsync(stdin).ConfigureAwait(false);
                process.StandardInput.Close();
            }

            // Both streams are drained concurrently before waiting for exit, so a full pipe buffer
            // on either side cannot stall the child.
            var stdoutTask = process.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);

            return (process.ExitCode, stdout, stderr);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to run exiftool ({Exe}).", exe);

            return null;
        }
    }
}
