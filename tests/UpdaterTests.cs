/*
 * Tests the built updater end to end. Each test gets a work folder holding an install folder,
 * seeded with the updater build and two old files, and a served folder for the archive server to
 * zip. StartUpdater starts that server on a free port, points the updater's config at it, waits
 * for the server to answer, then launches the updater. Every process started is recorded so that
 * Dispose can kill it before the work folder is deleted.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Runs the built UPDATER.exe with mono, under the DISPLAY given by .ci/run, in a fresh install folder,
// against the archive server stand-in on a free 127.0.0.1 port.
public class UpdaterTests : IDisposable
{
    static readonly string Build = AppContext.BaseDirectory;
    /// <summary>
    /// AppContext.BaseDirectory ends with a separator, so four levels up from
    /// project/bin/Config/framework/ is the folder that holds the projects.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Build, "../../../.."));
    /// <summary>
    /// The parent of the framework folder is the configuration folder, such as Debug, so the other
    /// projects' builds are read from that same configuration.
    /// </summary>
    static readonly string Config = new DirectoryInfo(Build).Parent!.Name;
    static string Output(string project, string framework) => Path.Combine(Root, project, "bin", Config, framework);

    /// <summary>
    /// xUnit makes a new instance for each test case, each theory row included, so every case
    /// starts from fresh folders.
    /// </summary>
    readonly string Work = Directory.CreateTempSubdirectory("updatertest").FullName;
    readonly string App, Served;
    readonly List<Process> Started = new();

    public UpdaterTests()
    {
        App = Directory.CreateDirectory(Path.Combine(Work, "install")).FullName;
        Served = Directory.CreateDirectory(Path.Combine(Work, "served")).FullName;
        foreach (var file in new[] { "UPDATER.exe", "UPDATER.exe.config", "MetroFramework.dll" })
            File.Copy(Path.Combine(Output("src", "net48"), file), Path.Combine(App, file));
        Write(App, "old.txt", "old");
        Write(App, "sub/a.txt", "old sub");
    }

    public void Dispose()
    {
        // Kill(true) also ends child processes, such as a running loader; it throws
        // InvalidOperationException for a process that has already exited.
        foreach (var process in Started) { try { process.Kill(true); } catch (InvalidOperationException) { } }
        Directory.Delete(Work, true);
    }

    static void Write(string folder, string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
        File.WriteAllText(Path.Combine(folder, file), text);
    }

    Process Start(string file, string arguments, string folder)
    {
        var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, RedirectStandardOutput = true };
        Started.Add(Process.Start(info)!);
        return Started[^1];
    }

    Process StartUpdater()
    {
        // Port 0 lets the system choose a free port; the listener is stopped at once so that the
        // archive server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Start("dotnet", $"\"{Output("stubs/ArchiveServer", "net10.0")}/ArchiveServer.dll\" \"{Served}\" {port}", Work);
        string config = Path.Combine(App, "UPDATER.exe.config");
        // Replaces the host in the config's download address, so the updater asks the local
        // server, which answers /owner/repo/archive/refs/heads/branch.zip paths.
        File.WriteAllText(config, File.ReadAllText(config).Replace("https://github.com", $"http://127.0.0.1:{port}"));
        // Polls up to 100 times, 100 ms apart, about 10 s in all, and starts the updater even if
        // the server never answers.
        for (int i = 0; i < 100 && !Responds(port); i++) Thread.Sleep(100);
        return Start("mono", "UPDATER.exe", App);
    }

    static bool Responds(int port)
    {
        // A successful connect means the server is listening; a refused connect throws
        // SocketException.
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public async Task UpdateBacksUpCleansInstallsAndStartsTheLoader()
    {
        Write(App, "unins000.exe", "uninstaller");
        Write(App, "SNAKE UPDATER/old.exe", "old updater");
        Write(App, "Backup_OldVersion/older.txt", "older backup");
        // The server zips this folder for repo Snake-Loader and branch main, with the folder as
        // the zip's top folder.
        string repo = Path.Combine(Served, "Snake-Loader-main");
        Directory.CreateDirectory(repo);
        File.Copy(Path.Combine(Output("stubs/Loader", "net48"), "Snake Loader.exe"), Path.Combine(repo, "Snake Loader.exe"));
        Write(repo, "new.txt", "new");
        Write(repo, "data/d.txt", "new data");
        Write(repo, "NEW UPDATER.txt", "must not be installed");

        var updater = StartUpdater();
        // Reading starts before the wait, so a full output pipe cannot block the updater.
        var output = updater.StandardOutput.ReadToEndAsync();
        Assert.True(updater.WaitForExit(90_000), "the updater did not exit");
        // Bounded so that a stream that is never closed fails the test instead of hanging it.
        string printed = await output.WaitAsync(TimeSpan.FromSeconds(30));

        string backup = Path.Combine(App, "Backup_OldVersion");
        Assert.False(File.Exists(Path.Combine(App, "old.txt")));
        Assert.False(Directory.Exists(Path.Combine(App, "sub")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "old.txt")));
        Assert.Equal("old sub", File.ReadAllText(Path.Combine(backup, "sub/a.txt")));
        // The old backup is replaced, not merged into.
        Assert.False(File.Exists(Path.Combine(backup, "older.txt")));
        Assert.True(File.Exists(Path.Combine(App, "unins000.exe")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(App, "new.txt")));
        Assert.Equal("new data", File.ReadAllText(Path.Combine(App, "data/d.txt")));
        Assert.False(File.Exists(Path.Combine(App, "NEW UPDATER.txt")));
        Assert.False(Directory.Exists(Path.Combine(App, "SNAKE UPDATER")));
        Assert.False(File.Exists(Path.Combine(App, "UpdateSnakeLoader.zip")));
        Assert.False(Directory.Exists(Path.Combine(App, "Snake-Loader-main")));
        // App has no trailing separator, while the loader prints its base directory, which ends
        // with one.
        Assert.Contains("Loader stand-in started in " + App + "/", printed);
    }

    // A file named Backup_OldVersion makes the update fail before its backup exists: nothing is to be restored then.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FailedUpdateRestoresTheBackupAndShowsTheError(bool failsBeforeTheBackup)
    {
        if (failsBeforeTheBackup) Write(App, "Backup_OldVersion", "not a folder");
        var updater = StartUpdater();
        // xdotool waits until a window titled exactly Erreur exists; timeout stops it after 60 s
        // with a nonzero exit code, so exit code 0 means the error box appeared.
        var search = Start("timeout", "60 xdotool search --sync --name ^Erreur$", App);
        Assert.True(search.WaitForExit(90_000) && search.ExitCode == 0, "no error box");
        // The updater is still running because its error box is open.
        Assert.False(updater.HasExited);

        Assert.Equal("old", File.ReadAllText(Path.Combine(App, "old.txt")));
        Assert.Equal("old sub", File.ReadAllText(Path.Combine(App, "sub/a.txt")));
        // The top-level files must be exactly the original ones, plus the blocking file in the
        // early-failure case. Sorting both lists ordinally makes the check independent of
        // enumeration order.
        Assert.Equal(new[] { "MetroFramework.dll", "UPDATER.exe", "UPDATER.exe.config", "old.txt" }
            .Concat(failsBeforeTheBackup ? new[] { "Backup_OldVersion" } : []).Order(StringComparer.Ordinal),
            Directory.GetFiles(App).Select(Path.GetFileName).Order(StringComparer.Ordinal));
    }
}
