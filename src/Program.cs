/*
 * Replaces an installed application directory with a staged copy and keeps the old directory as a
 * backup. Main parses the command line, opens an append-mode log, validates the target and staging
 * folders, and waits for the given process to exit. It then copies staging into a new sibling
 * folder and swaps it in with two directory moves. If relaunching the new executable fails,
 * RestoreBackup reverses the swap. Failures inside the try block are logged with their exception
 * and give exit code 1; success gives 0.
 */
using System.Diagnostics;

namespace PvtUpdater;

internal static class Program
{
    private sealed record Options(
        string Target,
        string Staging,
        int ParentPid,
        string Relaunch,
        string LogPath,
        bool SkipRelaunch)
    {
        /// <summary>
        /// Reads arguments as "--name value" pairs, except --skip-relaunch, which takes no value.
        /// For example, "--log u.log --skip-relaunch" sets both, but Parse still throws because
        /// --target, --staging, --parent-pid and --relaunch are required.
        /// </summary>
        public static Options Parse(string[] args)
        {
            // Keys are matched case-insensitively, so "--TARGET" and "--target" are the same key,
            // and giving either twice makes Add throw.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var skipRelaunch = false;
            for (var i = 0; i < args.Length; i++)
            {
                // Unlike the keyed flags, this one is matched exactly and case-sensitively.
                if (args[i] == "--skip-relaunch")
                {
                    skipRelaunch = true;
                    continue;
                }
                // A token not starting with "--", or a flag in last place with no value after it,
                // rejects the whole command line.
                if (!args[i].StartsWith("--", StringComparison.Ordinal) || i + 1 >= args.Length)
                    throw new ArgumentException("Invalid updater arguments");
                // The pre-increment consumes the value so the loop skips it; the value itself is
                // not checked and may begin with "--".
                values.Add(args[i], args[++i]);
            }

            // A pid of 0 passes here and later means no wait; negative pids are rejected, and
            // unknown extra flags are ignored.
            if (!values.TryGetValue("--target", out var target)
                || !values.TryGetValue("--staging", out var staging)
                || !values.TryGetValue("--parent-pid", out var parentText)
                || !int.TryParse(parentText, out var parent)
                || parent < 0
                || !values.TryGetValue("--relaunch", out var relaunch)
                || !values.TryGetValue("--log", out var log))
                throw new ArgumentException("Required updater arguments are missing");
            // Only the log path is made absolute here; target and staging are normalized later by
            // the Validate methods.
            return new Options(target, staging, parent, relaunch, Path.GetFullPath(log), skipRelaunch);
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Parsing runs before the log exists, so argument errors leave Main as exceptions instead
        // of being logged.
        var options = Options.Parse(args);
        Directory.CreateDirectory(Path.GetDirectoryName(options.LogPath)!);
        // Opened in append mode with AutoFlush, so each run adds to the same file and every line
        // is written out as soon as it is produced.
        using var log = new StreamWriter(options.LogPath, true) { AutoFlush = true };
        try
        {
            log.WriteLine($"[{DateTimeOffset.Now:O}] Update started");
            var target = ValidateTarget(options.Target);
            var staging = ValidateStaging(options.Staging, target);
            // Waiting comes after validation and before ApplyUpdate, so no directory is moved
            // while the application may still hold its files.
            WaitForParent(options.ParentPid, log);
            var backup = ApplyUpdate(target, staging, log);
            if (!options.SkipRelaunch)
            {
                // If RestoreBackup itself throws, that exception is the one logged by the outer
                // catch.
                try { Relaunch(target, options.Relaunch, log); }
                catch { RestoreBackup(target, backup, log); throw; }
            }
            log.WriteLine($"[{DateTimeOffset.Now:O}] Update completed");
            return 0;
        }
        catch (Exception ex)
        {
            log.WriteLine($"[{DateTimeOffset.Now:O}] Update failed: {ex}");
            return 1;
        }
    }

    /// <summary>
    /// Builds the new tree beside the target, in the same parent folder, so both swaps are moves
    /// within one directory. Returns the backup path for a later rollback.
    /// </summary>
    private static string ApplyUpdate(string target, string staging, TextWriter log)
    {
        var parent = Directory.GetParent(target)?.FullName
            ?? throw new InvalidOperationException("Install directory has no parent");
        if ((new DirectoryInfo(parent).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Install parent cannot be a reparse point");
        var prepared = Path.Combine(parent, ".pvt-update-" + Guid.NewGuid().ToString("N"));
        var backupRoot = Path.Combine(parent, "Backups");
        // The timestamp and a GUID keep two runs in the same second from choosing the same backup
        // name.
        var backup = Path.Combine(backupRoot, "App-before-update-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(backupRoot);
        if ((new DirectoryInfo(backupRoot).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Backup directory cannot be a reparse point");
        // Set once the old tree has left the target path, so the catch knows whether the backup
        // must be moved back.
        var replaced = false;
        try
        {
            CopyTree(staging, prepared);
            // The copy must contain the executable before anything is moved.
            if (!File.Exists(Path.Combine(prepared, "PersonalVirtualTerminal.exe")))
                throw new InvalidDataException("Prepared update has no application executable");
            Directory.Move(target, backup);
            replaced = true;
            Directory.Move(prepared, target);
            log.WriteLine("Previous application moved to " + backup);
            return backup;
        }
        catch
        {
            // This case means the first move succeeded and the second failed, leaving the target
            // path empty.
            if (replaced && !Directory.Exists(target) && Directory.Exists(backup))
            {
                Directory.Move(backup, target);
                log.WriteLine("Previous application restored after failed replacement");
            }
            // The prepared copy is removed on every failure; the Backups folder stays.
            if (Directory.Exists(prepared)) Directory.Delete(prepared, true);
            throw;
        }
    }

    /// <summary>
    /// Moves the new tree aside instead of deleting it, then moves the backup back. If that second
    /// move fails, the new tree is put back so the target path is not left empty.
    /// </summary>
    private static void RestoreBackup(string target, string backup, TextWriter log)
    {
        if (!Directory.Exists(target) || !Directory.Exists(backup))
            throw new InvalidOperationException("Cannot restore previous application after relaunch failure");
        var failed = Path.Combine(Directory.GetParent(target)!.FullName, ".pvt-failed-update-" + Guid.NewGuid().ToString("N"));
        Directory.Move(target, failed);
        try
        {
            Directory.Move(backup, target);
            log.WriteLine("Previous application restored; failed payload kept at " + failed);
        }
        catch
        {
            if (!Directory.Exists(target) && Directory.Exists(failed)) Directory.Move(failed, target);
            throw;
        }
    }

    /// <summary>
    /// Copies breadth-first with a queue, creating each destination folder when it is found. Any
    /// reparse-point folder or file aborts the copy. File.Copy does not overwrite, so a file
    /// already present at the destination makes the copy throw.
    /// </summary>
    private static void CopyTree(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        var folders = new Queue<(string Source, string Destination)>();
        folders.Enqueue((source, destination));
        while (folders.Count > 0)
        {
            var current = folders.Dequeue();
            foreach (var folder in Directory.EnumerateDirectories(current.Source, "*", SearchOption.TopDirectoryOnly))
            {
                var info = new DirectoryInfo(folder);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Reparse points are forbidden in staged updates");
                var destFolder = Path.Combine(current.Destination, info.Name);
                Directory.CreateDirectory(destFolder);
                folders.Enqueue((folder, destFolder));
            }
            foreach (var file in Directory.EnumerateFiles(current.Source, "*", SearchOption.TopDirectoryOnly))
            {
                var info = new FileInfo(file);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Reparse points are forbidden in staged updates");
                File.Copy(file, Path.Combine(current.Destination, info.Name), false);
            }
        }
    }

    private static void WaitForParent(int parentPid, TextWriter log)
    {
        // Zero means there is nothing to wait for.
        if (parentPid <= 0) return;
        Process parent;
        // GetProcessById throws ArgumentException when no such process runs, which is treated as
        // already exited.
        try { parent = Process.GetProcessById(parentPid); }
        catch (ArgumentException) { return; }
        using (parent)
        {
            log.WriteLine($"Waiting for process {parentPid}");
            // If the application is still running after 2 minutes, the update stops before anything
            // is moved.
            if (!parent.WaitForExit(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("Application did not exit in time");
        }
    }
    /// <summary>
    /// Accepts only the bare file name PersonalVirtualTerminal.exe, in any letter case, and starts
    /// it from the new target without the shell, with the target as working directory.
    /// </summary>
    private static void Relaunch(string target, string relaunch, TextWriter log)
    {
        if (!string.Equals(relaunch, "PersonalVirtualTerminal.exe", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(relaunch) != relaunch)
            throw new InvalidOperationException("Invalid relaunch executable");
        var file = Path.Combine(target, relaunch);
        if (!File.Exists(file)) throw new FileNotFoundException("Updated application is missing", file);
        var info = new ProcessStartInfo(file) { UseShellExecute = false, WorkingDirectory = target };
        if (Process.Start(info) is null) throw new InvalidOperationException("Updated application could not be started");
        log.WriteLine("Updated application relaunched");
    }
    private static string ValidateTarget(string target)
    {
        // Trimming the separator makes "C:\App\" and "C:\App" equal, and turns "C:\" into "C:",
        // which equals the trimmed root and is rejected.
        var full = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetPathRoot(full);
        if (!Path.IsPathFullyQualified(full) || string.IsNullOrWhiteSpace(root) || string.Equals(full, root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(full) || (new DirectoryInfo(full).Attributes & FileAttributes.ReparsePoint) != 0
            || !File.Exists(Path.Combine(full, "PersonalVirtualTerminal.exe")))
            throw new InvalidOperationException("Invalid application target directory");
        return full;
    }
    private static string ValidateStaging(string path, string target)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetPathRoot(full);
        if (!Path.IsPathFullyQualified(full) || string.IsNullOrWhiteSpace(root) || string.Equals(full, root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(full) || (new DirectoryInfo(full).Attributes & FileAttributes.ReparsePoint) != 0
            || IsWithin(full, target) || IsWithin(target, full) || !File.Exists(Path.Combine(full, "PersonalVirtualTerminal.exe")))
            throw new InvalidOperationException("Invalid update staging directory");
        return full;
    }
    /// <summary>
    /// The added separator keeps C:\App2 from counting as inside C:\App.
    /// </summary>
    private static bool IsWithin(string path, string parent)
        => path.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
}
