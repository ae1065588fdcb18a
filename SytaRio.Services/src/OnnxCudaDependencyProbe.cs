using SytaRio.Core.Models;

namespace SytaRio.Services;

/// <summary>
/// Verifies the host can actually supply the CUDA runtime libraries a GPU ONNX Runtime
/// needs, instead of learning that at session-creation time (where the runtime silently
/// falls back to the CPU provider).
///
/// Microsoft.ML.OnnxRuntime.Gpu only ships the CUDA *EP* components - the CUDA runtime and
/// cuDNN are user-supplied. The probe mirrors the files the runtime dlopens on the host:
/// cudart/cublas/cublasLt/cudnn on Windows, libcudart/libcublas/libcublasLt/libcudnn on
/// Linux.
/// </summary>
internal static class OnnxCudaDependencyProbe
{
   /// <summary>
   /// Windows names must equal one of these exactly, ignoring case, so a versioned variant such as
   /// a different cuDNN major does not count.
   /// </summary>
   private static readonly string[] WindowsCoreFiles =
   [
      "cudart64_12.dll",
      "cublas64_12.dll",
      "cublasLt64_12.dll",
      "cudnn64_9.dll"
   ];

   /// <summary>
   /// Linux names are matched as prefixes with case kept, so "libcudnn.so.9.1.0" satisfies
   /// "libcudnn.so.9". "libcublasLt.so.12" does not satisfy "libcublas.so.12" because the character
   /// after "libcublas" differs.
   /// </summary>
   private static readonly string[] LinuxCoreFiles =
   [
      "libcudart.so.12",
      "libcublas.so.12",
      "libcublasLt.so.12",
      "libcudnn.so.9"
   ];

   /// <summary>Core files a CUDA 12 build needs, matched by filename prefix (Linux) or exact name (Windows).</summary>
   public static IReadOnlyList<string> CoreFilesFor(bool windows)
      => windows ? WindowsCoreFiles : LinuxCoreFiles;

   /// <summary>
   /// Probes the managed roots (and all of their subdirectories) plus any CUDA/cuDNN
   /// directories already present on the host.
   /// </summary>
   public static OnnxCudaDependencyStatus Probe(IEnumerable<string> managedRoots)
   {
      bool windows = OperatingSystem.IsWindows();
      var candidateDirectories = new List<string>();
      // Managed roots and their subtrees are listed ahead of host directories. The first directory
      // holding a file is the one recorded, so bundled copies win over host installs.
      foreach (string root in managedRoots)
      {
         // Blank roots are skipped entirely; they add neither themselves nor subdirectories.
         if (string.IsNullOrWhiteSpace(root))
            continue;

         candidateDirectories.Add(root);
         candidateDirectories.AddRange(EnumerateSubdirectoriesSafe(root));
      }

      // Host directories are read from the environment at this point, so later environment changes
      // are not seen by this probe.
      candidateDirectories.AddRange(windows ? GetWindowsHostDirectories() : GetLinuxHostDirectories());
      return Evaluate(candidateDirectories, EnumerateFileNamesSafe, windows);
   }

   /// <summary>
   /// Directory-enumeration seam: given candidate directories and a per-directory file
   /// listing, reports which core files were found and in which directory. Exposed
   /// internally so tests can inject a deterministic listing.
   /// </summary>
   internal static OnnxCudaDependencyStatus Evaluate(
      IEnumerable<string> candidateDirectories,
      Func<string, IEnumerable<string>> enumerateFileNames,
      bool windows)
   {
      IReadOnlyList<string> coreFiles = CoreFilesFor(windows);
      var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      StringComparison match = windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

      // Distinct keeps the first occurrence, so the managed-first order survives deduplication.
      foreach (string directory in candidateDirectories.Distinct(StringComparer.OrdinalIgnoreCase))
      {
         // Stops walking further directories once every core file has a directory.
         if (found.Count == coreFiles.Count)
            break;

         foreach (string name in enumerateFileNames(directory))
         {
            foreach (string file in coreFiles)
            {
               // A file already found keeps its first directory; later matches never overwrite it.
               if (found.ContainsKey(file))
                  continue;

               bool matches = windows
                  ? string.Equals(name, file, match)
                  : name.StartsWith(file, match);
               if (matches)
                  found[file] = directory;
            }
         }
      }

      // Missing names follow the order of the core file list, which keeps the summary text stable.
      string[] missing = coreFiles.Where(file => !found.ContainsKey(file)).ToArray();
      if (missing.Length > 0)
      {
         return new OnnxCudaDependencyStatus(
            false,
            missing,
            null,
            "missing CUDA dependencies: " + string.Join(", ", missing));
      }

      // Only one directory is reported even if the files were found in several different
      // directories.
      string? location = found.Values.FirstOrDefault();
      return new OnnxCudaDependencyStatus(
         true,
         [],
         location,
         "CUDA runtime and cuDNN found (" + (location ?? "<unknown>") + ")");
   }

   private static IEnumerable<string> GetWindowsHostDirectories()
   {
      // CUDA_PATH and its versioned aliases point at the installed toolkit root; its bin
      // directory is where the runtime dlls live. PATH covers toolkits installed manually.
      string[] variables =
      [
         "CUDA_PATH", "CUDA_PATH_V12_0", "CUDA_PATH_V12_1", "CUDA_PATH_V12_2",
         "CUDA_PATH_V12_3", "CUDA_PATH_V12_4", "CUDA_PATH_V12_5", "CUDA_PATH_V12_6"
      ];

      foreach (string variable in variables)
      {
         string? root = Environment.GetEnvironmentVariable(variable);
         if (!string.IsNullOrWhiteSpace(root))
            yield return Path.Combine(root, "bin");
      }

      foreach (string directory in SplitPathVariable("PATH"))
         yield return directory;
   }

   private static IEnumerable<string> GetLinuxHostDirectories()
   {
      // LD_LIBRARY_PATH is the explicit user request. Ordered toolkit paths follow; arbitrary
      // unversioned /usr/local siblings are not treated as CUDA 12 evidence.
      foreach (string directory in SplitPathVariable("LD_LIBRARY_PATH"))
         yield return directory;

      // Only x86_64 library layouts are listed.
      yield return "/usr/local/cuda/lib64";
      yield return "/usr/local/cuda/targets/x86_64-linux/lib";
      yield return "/usr/lib/x86_64-linux-gnu";
      yield return "/usr/lib64";

      // Only direct children of /usr/local are checked, for example /usr/local/cuda-12.4 gives
      // /usr/local/cuda-12.4/lib64.
      foreach (string directory in EnumerateSubdirectoriesSafe("/usr/local", recursive: false))
      {
         if (Path.GetFileName(directory).StartsWith("cuda-12", StringComparison.Ordinal))
            yield return Path.Combine(directory, "lib64");
      }
   }

   private static IEnumerable<string> SplitPathVariable(string name)
   {
      string? value = Environment.GetEnvironmentVariable(name);
      if (string.IsNullOrWhiteSpace(value))
         return [];

      // "a; ;b" yields ["a", "b"]: entries are trimmed and empties dropped.
      return value.Split(
         Path.PathSeparator,
         StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
   }

   /// <summary>
   /// Recursive by default, so a managed root is walked through its whole subtree.
   /// </summary>
   private static IEnumerable<string> EnumerateSubdirectoriesSafe(string root, bool recursive = true)
   {
      try
      {
         if (!Directory.Exists(root))
            return [];

         return Directory.EnumerateDirectories(
            root,
            "*",
            new EnumerationOptions
            {
               RecurseSubdirectories = recursive,
               IgnoreInaccessible = true,
               AttributesToSkip = 0
            });
      }
      catch
      {
         // A directory we cannot walk simply contributes no dependencies.
         return [];
      }
   }

   private static IEnumerable<string> EnumerateFileNamesSafe(string directory)
   {
      try
      {
         if (!Directory.Exists(directory))
            return [];

         // OfType drops null results from GetFileName.
         return Directory.EnumerateFiles(directory).Select(Path.GetFileName).OfType<string>();
      }
      catch
      {
         return [];
      }
   }
}
