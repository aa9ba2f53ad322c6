/*
 * Runs the built updater as a separate dotnet process against a throwaway folder tree, then checks
 * what it leaves behind: the install folder, a Backups folder, any .pvt-* working folders and the
 * log file. The constructor seeds an install with an "old" executable and nested settings file,
 * and a staging folder with a "new" executable and data file. Options builds the shared argument
 * list and Run executes it, returning exit code and standard output. AssertInstallUntouched is the
 * common check for runs that must leave the install as it was.
 */
using System.Diagnostics;
using Xunit;

namespace PvtUpdater.Tests;

// Each test runs the built updater as the application starts it, in a fresh temp folder holding an
// install (App) and a staged new version (Staging).
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own root folder, which
    /// Dispose removes.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("pvt-updater-").FullName;
    private string App => Path.Combine(root, "App");
    private string Staging => Path.Combine(root, "Staging");
    private string LogFile => Path.Combine(root, "update.log");

    public UpdaterTests()
    {
        Directory.CreateDirectory(Path.Combine(App, "old"));
        File.WriteAllText(Path.Combine(App, "PersonalVirtualTerminal.exe"), "old");
        File.WriteAllText(Path.Combine(App, "old", "settings.txt"), "old");
        Directory.CreateDirectory(Path.Combine(Staging, "data"));
        File.WriteAllText(Path.Combine(Staging, "PersonalVirtualTerminal.exe"), "new");
        File.WriteAllText(Path.Combine(Staging, "data", "notes.txt"), "new");
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Tests slice and index this array by position: index 1 is the target value, and indices 6 and
    /// 7 are the --relaunch pair. Keep the order stable. A parent pid of "0" is the default.
    /// </summary>
    private string[] Options(string? staging = null, string parentPid = "0") =>
        ["--target", App, "--staging", staging ?? Staging, "--parent-pid", parentPid, "--relaunch", "PersonalVirtualTerminal.exe", "--log", LogFile];

    private static (int Exit, string Output) Run(string[] args)
    {
        var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "PvtUpdater.dll"), .. args])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info)!;
        // Standard error is drained in the background so a full error pipe cannot block the child
        // while standard output is read to the end.
        _ = process.StandardError.ReadToEndAsync();
        // A relaunched application shares this pipe, so its line is read before the pipe closes.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private void AssertInstallUntouched()
    {
        Assert.Equal("old", File.ReadAllText(Path.Combine(App, "PersonalVirtualTerminal.exe")));
        Assert.True(File.Exists(Path.Combine(App, "old", "settings.txt")));
        // A leftover .pvt-update-* folder would mean a working folder from an aborted run was not
        // cleaned up.
        Assert.Empty(Directory.GetDirectories(root, ".pvt-update-*"));
    }

    [Fact]
    public void Update_ReplacesInstallAndKeepsPreviousUnderBackups()
    {
        // --skip-relaunch lets the update finish without starting any application.
        Assert.Equal(0, Run([.. Options(), "--skip-relaunch"]).Exit);

        Assert.Equal("new", File.ReadAllText(Path.Combine(App, "data", "notes.txt")));
        Assert.False(Directory.Exists(Path.Combine(App, "old")));
        // Assert.Single fails unless exactly one backup exists and returns its path, whose name
        // continues past the pattern prefix.
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(root, "Backups"), "App-before-update-*"));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "old", "settings.txt")));
        // The staged files are still present afterwards, so the update copies them rather than
        // moving them.
        Assert.Equal("new", File.ReadAllText(Path.Combine(Staging, "data", "notes.txt")));
        Assert.Empty(Directory.GetDirectories(root, ".pvt-*"));
        Assert.EndsWith("Update completed", File.ReadAllText(LogFile).TrimEnd());
    }

    [Fact]
    public void Relaunch_StartsUpdatedApplicationFromInstallFolder()
    {
        // The copied executable is expected to print "started in" followed by its working folder.
        // That is how the next assertion confirms the relaunch ran from App.
        var standIn = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/PersonalVirtualTerminal.exe");
        File.Copy(standIn, Path.Combine(Staging, "PersonalVirtualTerminal.exe"), true);

        var (exit, output) = Run(Options());

        Assert.Equal(0, exit);
        Assert.Contains("PersonalVirtualTerminal started in " + App + "\n", output);
        Assert.Contains("Updated application relaunched", File.ReadAllText(LogFile));
    }

    [Fact]
    public void ParentPid_InstallIsReplacedOnlyAfterProcessExits()
    {
        // sleep gives a real process that lives about two seconds, and its id is passed as the
        // parent pid.
        using var parent = Process.Start("sleep", "2");

        Assert.Equal(0, Run([.. Options(parentPid: parent.Id.ToString()), "--skip-relaunch"]).Exit);

        Assert.True(parent.HasExited);
        var log = File.ReadAllText(LogFile);
        // If "Previous application moved" were missing, IndexOf returns -1 and the range 0..-1
        // fails. A wait message logged after the move fails the same way.
        Assert.InRange(log.IndexOf($"Waiting for process {parent.Id}"), 0, log.IndexOf("Previous application moved"));
    }

    [Fact]
    public void FailedRelaunch_PutsPreviousVersionBack()
    {
        // The staged application has no run bit, so starting it fails.
        Assert.Equal(1, Run(Options()).Exit);

        AssertInstallUntouched();
        // On failure the new payload is moved aside into a .pvt-failed-update-* folder under root
        // rather than deleted.
        var failed = Assert.Single(Directory.GetDirectories(root, ".pvt-failed-update-*"));
        Assert.Equal("new", File.ReadAllText(Path.Combine(failed, "data", "notes.txt")));
        var log = File.ReadAllText(LogFile);
        Assert.Contains("Previous application restored; failed payload kept at " + failed, log);
        Assert.Contains("Update failed", log);
    }

    [Fact]
    public void BadArguments_EndTheProcessBeforeAnyLog()
    {
        var options = Options();
        // The three cases cover: the --relaunch pair dropped (slices 0-5 and 8-9), --target given
        // twice, and an unknown --skip flag.
        string[][] cases = [[.. options[..6], .. options[8..]], [.. options, "--target", App], [.. options, "--skip"]];
        foreach (var args in cases)
        {
            Assert.NotEqual(0, Run(args).Exit);
            AssertInstallUntouched();
            // No log and no Backups folder show the arguments were rejected before logging or
            // moving anything.
            Assert.False(File.Exists(LogFile));
            Assert.False(Directory.Exists(Path.Combine(root, "Backups")));
        }
    }

    [Fact]
    public void InvalidFolders_AreRefusedWithInstallUntouched()
    {
        void AssertRefused(string[] args, string reason)
        {
            // Clearing the log before each case makes the Contains check see only that run's
            // output.
            File.Delete(LogFile);
            Assert.Equal(1, Run(args).Exit);
            AssertInstallUntouched();
            Assert.Contains("Update failed: " + reason, File.ReadAllText(LogFile));
        }

        var options = Options();
        options[1] = "/";
        AssertRefused(options, "System.InvalidOperationException: Invalid application target directory");

        var link = Path.Combine(Staging, "data", "link");
        File.CreateSymbolicLink(link, Path.Combine(Staging, "data", "notes.txt"));
        // A symbolic link anywhere in the staged tree rejects the whole update.
        AssertRefused(Options(), "System.IO.InvalidDataException: Reparse points are forbidden in staged updates");
        File.Delete(link);

        var inside = Path.Combine(App, "Staging");
        Directory.CreateDirectory(inside);
        File.WriteAllText(Path.Combine(inside, "PersonalVirtualTerminal.exe"), "new");
        // Staging nested inside the install is refused even though it holds the executable.
        AssertRefused(Options(staging: inside), "System.InvalidOperationException: Invalid update staging directory");

        // Staging without the executable is refused with the same message as nested staging.
        File.Delete(Path.Combine(Staging, "PersonalVirtualTerminal.exe"));
        AssertRefused(Options(), "System.InvalidOperationException: Invalid update staging directory");
    }
}
