/*
 * Installs one of several bundled apps for the current user, using the executable's own file name
 * to pick a default profile (folder, display name, file to run, process to stop, run arguments);
 * command-line switches override each field. Main stops copies that are already running, wipes the
 * install folder for the device profile, extracts the embedded zip, checks that the run file
 * exists, writes a startup shortcut and an optional desktop shortcut, then starts the app. For the
 * device and launcher profiles it then polls local HTTP endpoints and fails with a message if the
 * app never answers. Any error goes to stderr in quiet mode, or to a message box otherwise, and
 * sets exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        try
        {
            // A null ProcessPath becomes an empty name, so every profile check below is false and
            // the print service defaults apply.
            var installerName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? string.Empty);
            // The checks are exclusive and ordered. The launcher name is tested first because it
            // also contains the shorter agent substring, so without the negations both flags would
            // be set.
            var isWhatsAppLauncher = installerName.Contains("WhatsAppLauncher", StringComparison.OrdinalIgnoreCase);
            var isWhatsAppAgent = !isWhatsAppLauncher && installerName.Contains("WhatsApp", StringComparison.OrdinalIgnoreCase);
            var isDeviceAgent = !isWhatsAppLauncher && !isWhatsAppAgent && installerName.Contains("Device", StringComparison.OrdinalIgnoreCase);
            var isQuiet = args.Any(arg => string.Equals(arg, "--quiet", StringComparison.OrdinalIgnoreCase));
            // A switch's value always beats the profile default. A switch given as the last
            // argument yields an empty string rather than null, so the ?? keeps that empty value
            // instead of falling back.
            var appFolder = GetArg(args, "--app") ?? (isWhatsAppLauncher ? "WhatsAppLauncher" : isWhatsAppAgent ? "WhatsAppAgent" : isDeviceAgent ? "DeviceAgent" : "PrintService");
            var displayName = GetArg(args, "--name") ?? (isWhatsAppLauncher ? "MiviRen WhatsApp Launcher" : isWhatsAppAgent ? "MiviRen WhatsApp Agent" : isDeviceAgent ? "MiviRen Device Agent" : "MiviRen Print Service");
            var runFileName = GetArg(args, "--run") ?? (isWhatsAppLauncher ? "MiviRen.WhatsAppLauncher.exe" : isWhatsAppAgent ? "start-hidden.vbs" : isDeviceAgent ? "MiviRen.DeviceAgent.exe" : "MiviRen.PrintService.exe");
            var processToStop = GetArg(args, "--process") ?? (isWhatsAppLauncher ? "MiviRen.WhatsAppLauncher" : isWhatsAppAgent ? "node" : isDeviceAgent ? "MiviRen.DeviceAgent" : "MiviRen.PrintService");
            // The launcher and agent profiles start with no arguments; every other profile gets
            // the run-service switch.
            var runArguments = GetArg(args, "--args") ?? (isWhatsAppLauncher || isWhatsAppAgent ? string.Empty : "--run-service");
            var startupName = GetArg(args, "--startup") ?? displayName;
            // Only the agent profile gets a desktop shortcut and a browser URL by default; null
            // for either skips that step further down.
            var desktopShortcut = GetArg(args, "--desktop") ?? (isWhatsAppAgent ? "open-whatsapp-agent.cmd" : null);
            var openUrl = GetArg(args, "--openUrl") ?? (isWhatsAppAgent ? "http://localhost:3001" : null);

            var installDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MiviRen",
                appFolder,
                "App");

            Directory.CreateDirectory(installDirectory);

            // This must run before extraction, because files in use by a running copy could not be
            // overwritten.
            StopInstalledProcesses(processToStop, runFileName, installDirectory);
            if (isDeviceAgent)
            {
                // The device profile deletes the whole folder, so files left over from an older
                // payload do not survive the update.
                ResetInstallDirectory(installDirectory);
            }
            ExtractPayload(installDirectory);

            var targetPath = Path.Combine(installDirectory, runFileName);
            if (!File.Exists(targetPath))
            {
                // Checked after extraction, which catches a --run value that names a file the
                // payload does not contain.
                throw new FileNotFoundException("Missing startup file: " + runFileName, targetPath);
            }

            // Saving to an existing .lnk path replaces it, so reinstalling refreshes the startup
            // entry.
            CreateShortcut(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), startupName + ".lnk"),
                targetPath,
                runArguments,
                installDirectory,
                displayName);

            if (!string.IsNullOrWhiteSpace(desktopShortcut))
            {
                // The desktop shortcut is named after the display name but targets the extra file,
                // with no arguments.
                CreateShortcut(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), displayName + ".lnk"),
                    Path.Combine(installDirectory, desktopShortcut),
                    string.Empty,
                    installDirectory,
                    displayName);
            }

            StartProcess(targetPath, runArguments, installDirectory);

            if (isDeviceAgent)
            {
                // If no health endpoint answers, the app is started again without arguments and
                // waited on once more. In the worst case each wait takes about three rounds of 45
                // s, roughly 270 s in total.
                if (!WaitForDeviceAgent())
                {
                    StartProcess(targetPath, string.Empty, installDirectory);
                }

                if (!WaitForDeviceAgent())
                {
                    throw new InvalidOperationException(displayName + " was installed, but it did not start on http://localhost:5056/health. Please restart Windows and run the installer again.");
                }
            }

            if (isWhatsAppLauncher && !WaitForWhatsAppLauncher())
            {
                throw new InvalidOperationException(displayName + " was installed, but it did not start on http://127.0.0.1:3015/api/status. Please restart Windows and run the installer again.");
            }

            if (!isQuiet && !string.IsNullOrWhiteSpace(openUrl))
            {
                Process.Start(new ProcessStartInfo(openUrl) { UseShellExecute = true });
            }

            if (!isQuiet)
            {
                MessageBox.Show(
                    displayName + " installed and started successfully.",
                    displayName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            // isQuiet is scoped to the try block, so quiet mode is worked out again from the raw
            // arguments.
            if (args.Any(arg => string.Equals(arg, "--quiet", StringComparison.OrdinalIgnoreCase)))
            {
                Console.Error.WriteLine(ex.Message);
            }
            else
            {
                MessageBox.Show(ex.Message, "MiviRen Installer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Case-insensitive, and the first match wins. The next token is taken as the value even if it
    /// is another switch: "--name --quiet" makes the name "--quiet". Returns null when the key is
    /// absent and an empty string when the key is the last token.
    /// </summary>
    private static string? GetArg(string[] args, string key)
    {
        for (var i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], key, StringComparison.OrdinalIgnoreCase))
            {
                return i + 1 < args.Length ? args[i + 1] : string.Empty;
            }
        }

        return null;
    }

    private static void ExtractPayload(string installDirectory)
    {
        // The resource name must match exactly; a missing resource stops the install before
        // anything is extracted.
        using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload.zip")
            ?? throw new InvalidOperationException("Installer payload is missing.");
        using var archive = new ZipArchive(payload, ZipArchiveMode.Read);

        Exception? lastError = null;
        // Each retry re-extracts the whole archive, overwriting files already written. After
        // failures 1 to 4 it waits 1, 2, 3 and 4 seconds; a fifth IOException is not caught by the
        // filter and propagates as is.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                archive.ExtractToDirectory(installDirectory, overwriteFiles: true);
                return;
            }
            catch (IOException ex) when (attempt < 5)
            {
                lastError = ex;
                Thread.Sleep(attempt * 1000);
            }
        }

        throw lastError ?? new IOException("Could not extract the installer payload.");
    }

    private static void StopInstalledProcesses(string processName, string runFileName, string installDirectory)
    {
        // Only the app's own executable is killed by name, machine-wide; a shared runtime such as
        // node is left to the scans below, which stop only copies running from the install directory.
        // The name is killed both with and without ".exe", because the image name given to
        // taskkill must match the executable's full file name.
        if (string.Equals(Path.GetFileNameWithoutExtension(runFileName), processName, StringComparison.OrdinalIgnoreCase))
        {
            KillProcessImage(processName);
            KillProcessImage(processName + ".exe");
        }

        // Only processes whose executable lives under the install directory are killed. Reading
        // MainModule can throw for processes of other accounts, which the catch absorbs.
        foreach (var process in Process.GetProcessesByName(processName))
        {
            try
            {
                var filePath = process.MainModule?.FileName;
                if (filePath is not null && filePath.StartsWith(installDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    KillProcessTree(process);
                }
            }
            catch
            {
                // The process may have started under another account or exit while checking.
            }
            finally
            {
                process.Dispose();
            }
        }

        // The pause lets killed processes finish exiting before the full scan, which catches
        // anything else still running from the install directory under a different name.
        Thread.Sleep(1000);

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var filePath = process.MainModule?.FileName;
                if (filePath is not null && filePath.StartsWith(installDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    KillProcessTree(process);
                }
            }
            catch
            {
                // Ignore processes that exited while checking.
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    private static void KillProcessImage(string imageName)
    {
        if (string.IsNullOrWhiteSpace(imageName))
        {
            return;
        }

        // ArgumentList quotes each token separately; /T also ends child processes and /F forces
        // termination.
        using var killer = Process.Start(new ProcessStartInfo
        {
            FileName = "taskkill.exe",
            ArgumentList = { "/IM", imageName, "/T", "/F" },
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        });
        // A nonzero taskkill exit code, such as when no process has that name, is ignored; only
        // the wait is bounded.
        killer?.WaitForExit(10000);
        Thread.Sleep(500);
    }

    /// <summary>
    /// A missing folder is simply created. Otherwise deletion is retried ten times with waits of
    /// 0.5 s up to 5 s, about 27.5 s in total, and the last IO or access error is kept as the inner
    /// exception.
    /// </summary>
    private static void ResetInstallDirectory(string installDirectory)
    {
        if (!Directory.Exists(installDirectory))
        {
            Directory.CreateDirectory(installDirectory);
            return;
        }

        Exception? lastError = null;
        for (var attempt = 1; attempt <= 10; attempt++)
        {
            try
            {
                Directory.Delete(installDirectory, recursive: true);
                Directory.CreateDirectory(installDirectory);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                Thread.Sleep(attempt * 500);
            }
        }

        throw new IOException("Could not update MiviRen Device Agent because the old service is still running. Please restart Windows and run the installer again.", lastError);
    }

    /// <summary>
    /// Asks taskkill to end the tree by PID first, then falls back to Process.Kill if the process
    /// is still alive. HasExited can throw for an inaccessible process, which the callers catch.
    /// </summary>
    private static void KillProcessTree(Process process)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "taskkill.exe",
            Arguments = $"/PID {process.Id} /T /F",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        using var killer = Process.Start(startInfo);
        killer?.WaitForExit(10000);

        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit(10000);
        }
    }

    /// <summary>
    /// Shell execute lets a script file run through its file association. The started process is
    /// neither waited on nor disposed here.
    /// </summary>
    private static void StartProcess(string fileName, string arguments, string workingDirectory)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            WorkingDirectory = workingDirectory,
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }

    private static bool WaitForLocalHttp(string url)
    {
        // Each request may take up to 2 s, so one call lasts between about 15 s and 45 s over its
        // 15 attempts.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        for (var attempt = 1; attempt <= 15; attempt++)
        {
            try
            {
                // Blocks synchronously on the request. Both exceptions and non-success status
                // codes lead to another attempt after the one-second pause.
                using var response = client.GetAsync(url).GetAwaiter().GetResult();
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            catch
            {
                // Service may still be starting.
            }

            Thread.Sleep(1000);
        }

        return false;
    }

    private static bool WaitForDeviceAgent()
    {
        // The checks short-circuit in order: the HTTPS endpoint, then HTTP by host name, then HTTP
        // by loopback address. Each must use up all its attempts before the next is tried, so a
        // service that only answers on plain HTTP costs a full failed round first.
        return WaitForLocalHttp("https://localhost:5057/health") ||
               WaitForLocalHttp("http://localhost:5056/health") ||
               WaitForLocalHttp("http://127.0.0.1:5056/health");
    }

    private static bool WaitForWhatsAppLauncher()
    {
        return WaitForLocalHttp("http://127.0.0.1:3015/api/status");
    }

    private static void CreateShortcut(
        string shortcutPath,
        string targetPath,
        string arguments,
        string workingDirectory,
        string description)
    {
        // The shortcut is built through late-bound COM on the Windows Script Host shell object,
        // which is why the variables below are dynamic.
        var type = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host is unavailable.");
        dynamic shell = Activator.CreateInstance(type)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.Arguments = arguments;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.WindowStyle = 7;
        shortcut.Description = description;
        shortcut.Save();
        // The COM objects are released right after saving rather than being left for finalization.
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
    }
}
