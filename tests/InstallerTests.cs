/*
 * Tests an installer that is built once with a two-file zip payload and then run as a child
 * process with `--quiet`, an isolated HOME and a stubs folder first on PATH. The InstallerBuild
 * fixture finds the repository root, writes the zip and runs dotnet build with it as the Payload
 * property. xUnit shares that fixture across the class, while each test gets its own home folder
 * that Dispose deletes. Run starts the built Program.exe and returns its exit code and trimmed
 * stderr. The tests check which files survive a reinstall, which processes are stopped, and how a
 * missing startup file is reported.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

// Builds the installer once with a small payload; each test runs it under Mono with --quiet.
public sealed class InstallerBuild : IDisposable
{
    public string Root { get; }
    public string Exe { get; }
    private readonly string temp = Directory.CreateTempSubdirectory().FullName;

    public InstallerBuild()
    {
        Root = AppContext.BaseDirectory;
        // Climbs from the test output folder through its parents until one holds
        // src/Program.csproj.
        while (!File.Exists(Path.Combine(Root, "src", "Program.csproj")))
        {
            Root = Path.GetDirectoryName(Root)!;
        }

        var zip = Path.Combine(temp, "app.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "demo.exe", "data.txt" })
            {
                // Each entry holds "payload " plus its name, so data.txt reads "payload data.txt"
                // and extracted files can be told apart from ones a test wrote.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write("payload " + name);
            }
        }

        var output = Path.Combine(temp, "out");
        // Build output goes under the fixture's temp folder, so Dispose removes it along with the
        // zip.
        var build = Process.Start("dotnet", new[] { "build", Path.Combine(Root, "src", "Program.csproj"), "-p:Payload=" + zip, "-o", output })!;
        build.WaitForExit();
        // A failed build fails the fixture, so every test in the class fails with it.
        Assert.Equal(0, build.ExitCode);
        Exe = Path.Combine(output, "Program.exe");
    }

    public void Dispose() => Directory.Delete(temp, recursive: true);
}

public class InstallerTests : IClassFixture<InstallerBuild>, IDisposable
{
    private readonly InstallerBuild build;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh, empty home.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory().FullName;

    public InstallerTests(InstallerBuild build) => this.build = build;

    public void Dispose() => Directory.Delete(home, recursive: true);

    // host: "mono", or the name of a copy of mono-sgen, whose name picks the preset.
    private (int ExitCode, string Error) Run(string host, params string[] args)
    {
        if (host != "mono")
        {
            var copy = Path.Combine(home, host);
            // Takes the first PATH folder that contains mono-sgen; First throws if there is none.
            var monoSgen = Environment.GetEnvironmentVariable("PATH")!.Split(':')
                .Select(folder => Path.Combine(folder, "mono-sgen")).First(File.Exists);
            // Overwrite is needed because a test calls Run twice with the same host name in the
            // same home.
            File.Copy(monoSgen, copy, overwrite: true);
            host = copy;
        }

        var start = new ProcessStartInfo(host) { RedirectStandardError = true };
        start.ArgumentList.Add(build.Exe);
        foreach (var arg in args.Append("--quiet"))
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["HOME"] = home;
        // Commands in the repository's stubs folder take precedence over system ones with the same
        // name.
        start.Environment["PATH"] = Path.Combine(build.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(start)!;
        // Stderr is read to the end before waiting, so a full pipe cannot block the child.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Trim());
    }

    private string AppFolder(string app) =>
        Path.Combine(Directory.GetDirectories(Path.Combine(home, ".local", "share")).Single(), app, "App");

    [Fact]
    public void InstallByOptionsOverwritesPayloadFilesAndKeepsOthers()
    {
        string[] args = { "--app", "Demo", "--run", "demo.exe", "--process", "demo" };
        Run("mono", args);
        var app = AppFolder("Demo");
        // data.txt is in the payload and must be overwritten; keep.txt is not and must survive.
        File.WriteAllText(Path.Combine(app, "data.txt"), "old");
        File.WriteAllText(Path.Combine(app, "keep.txt"), "mine");

        Run("mono", args);

        Assert.Equal("payload demo.exe", File.ReadAllText(Path.Combine(app, "demo.exe")));
        Assert.Equal("payload data.txt", File.ReadAllText(Path.Combine(app, "data.txt")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(app, "keep.txt")));
    }

    // Only the Device Agent's folder is wiped; a WhatsApp name that also holds "Device" is not it.
    [Theory]
    [InlineData("DeviceAgentSetup", "DeviceAgent", false)]
    [InlineData("WhatsAppDeviceSetup", "WhatsAppAgent", true)]
    public void PresetByExecutableNameWipesOnlyTheDeviceAgentFolder(string host, string appFolder, bool staleStays)
    {
        Run(host, "--run", "demo.exe");
        var app = AppFolder(appFolder);
        // stale.txt is not in the payload, so it disappears only if the second run wipes the
        // folder.
        File.WriteAllText(Path.Combine(app, "stale.txt"), "old");

        Run(host, "--run", "demo.exe");

        Assert.Equal(staleStays, File.Exists(Path.Combine(app, "stale.txt")));
        Assert.Equal("payload data.txt", File.ReadAllText(Path.Combine(app, "data.txt")));
    }

    [Fact]
    public void RunningCopyInInstallFolderIsStoppedBeforeExtraction()
    {
        string[] args = { "--app", "Demo", "--run", "demo.exe", "--process", "demo" };
        Run("mono", args);
        var running = Path.Combine(AppFolder("Demo"), "demo.exe");
        // A copy of /bin/sleep runs from the installed demo.exe path; the reinstall must end it
        // within 5 seconds and then overwrite the file.
        File.Copy("/bin/sleep", running, overwrite: true);
        using var sleeper = Process.Start(running, "300")!;

        Run("mono", args);

        Assert.True(sleeper.WaitForExit(5000));
        Assert.Equal("payload demo.exe", File.ReadAllText(running));
    }

    // The WhatsApp Agent stops "node": only the copy in its install folder, not others on the machine.
    [Fact]
    public void SharedRuntimeIsStoppedOnlyInTheInstallFolder()
    {
        Run("WhatsAppSetup", "--run", "demo.exe");
        var inside = Path.Combine(AppFolder("WhatsAppAgent"), "node.exe");
        var outside = Path.Combine(home, "node.exe");
        // Both copies use the same file name, so only their location tells them apart.
        File.Copy("/bin/sleep", inside);
        File.Copy("/bin/sleep", outside);
        using var insideSleeper = Process.Start(inside, "300")!;
        using var outsideSleeper = Process.Start(outside, "300")!;

        Run("WhatsAppSetup", "--run", "demo.exe");

        Assert.True(insideSleeper.WaitForExit(5000));
        Assert.False(outsideSleeper.HasExited);
        // The outside process was expected to survive, so it is ended here so it does not outlive
        // the test.
        outsideSleeper.Kill();
    }

    [Fact]
    public void MissingStartupFileIsReportedOnStderrWithExitCode1()
    {
        // nothere.exe is not in the payload.
        var (exitCode, error) = Run("mono", "--run", "nothere.exe");

        Assert.Equal(1, exitCode);
        Assert.Equal("Missing startup file: nothere.exe", error);
    }
}
