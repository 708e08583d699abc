/*
 * Replaces an installed WG2Bot release with a downloaded ZIP package and then relaunches it,
 * driven by command-line options. Main runs a fixed sequence. It parses and checks the arguments,
 * waits for the running application to exit, and verifies the package's SHA-256. It then extracts
 * the package into a staging directory beside the installation, moves the current files into a
 * timestamped backup, moves the staged files in, starts the launcher and prunes old backups. The
 * static _logPath, set once parsing succeeds, lets every step append to one log file, and any
 * exception that reaches Main ends in a message box and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WG2Bot.Updater;

internal static class Program
{
    /// <summary>
    /// Stays null until argument parsing succeeds, and Log does nothing while it is null, so a
    /// parsing error is reported only through the message box.
    /// </summary>
    private static string? _logPath;

    /// <summary>
    /// Win32 message box from user32, so the failure report depends on Windows.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBox(nint windowHandle, string text, string caption, uint type);

    [STAThread]
    private static async Task<int> Main(string[] args)
    {
        try
        {
            var options = UpdateArguments.Parse(args);
            _logPath = options.LogPath;
            Log($"Starting WG2Bot update to {options.Version}.");

            ValidatePaths(options);
            // Waiting comes first so that no installation file is moved while the process that was
            // asked to exit is still running.
            await WaitForApplicationExitAsync(options.WaitProcessId);
            VerifyPackageHash(options.PackagePath, options.Sha256);
            ApplyUpdate(options);
            // The launcher starts only after the new files are in place, and the package is
            // deleted only after a successful start, so a failure at any earlier step leaves it on
            // disk.
            StartApplication(options.RestartPath);
            TryDeleteFile(options.PackagePath);
            // Keeps two backup directories, newest first, and one of them is the backup
            // ApplyUpdate has just created.
            CleanupOldBackups(options.BackupRoot, 2);

            Log("WG2Bot update completed successfully.");
            return 0;
        }
        catch (Exception ex)
        {
            Log($"Update failed: {ex}");
            ShowFailure(
                "WG2Bot could not complete the update.\n\n" +
                ex.Message + "\n\n" +
                "Your previous installation has been restored where possible.");
            return 1;
        }
    }

    private static void ValidatePaths(UpdateArguments options)
    {
        if (!File.Exists(options.PackagePath))
            throw new FileNotFoundException("The downloaded update package could not be found.", options.PackagePath);

        // Both sides get a trailing separator so the prefix checks below match whole path
        // segments. For a target of C:\ the root is also C:\, so the update is refused, as it is
        // for any other volume root.
        var target = EnsureTrailingSeparator(Path.GetFullPath(options.TargetDirectory));
        var root = EnsureTrailingSeparator(Path.GetPathRoot(target) ?? string.Empty);
        if (string.Equals(target, root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The update target cannot be a drive root.");

        var restart = Path.GetFullPath(options.RestartPath);
        // With a target of C:\Apps\WG2Bot\, the path C:\Apps\WG2Bot\WG2Bot.Launcher.exe passes.
        // C:\Apps\WG2BotOld\WG2Bot.Launcher.exe fails, because the separator is part of the
        // prefix.
        if (!restart.StartsWith(target, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The restart executable must be inside the WG2Bot installation directory.");
        if (!string.Equals(Path.GetFileName(restart), "WG2Bot.Launcher.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The requested restart executable is not WG2Bot.Launcher.exe.");
    }

    private static async Task WaitForApplicationExitAsync(int processId)
    {
        if (processId <= 0)
            return;

        Process process;
        try
        {
            // GetProcessById throws ArgumentException when no process has that ID.
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            // The application already exited before the updater started.
            return;
        }

        using (process)
        using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3)))
        {
            Log($"Waiting for WG2Bot process {processId} to exit.");
            try
            {
                // Waits up to three minutes, and cancellation by the timeout becomes a
                // TimeoutException that Main reports to the user.
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException("WG2Bot did not close in time. Close it manually and try the update again.");
            }
        }
    }

    private static void VerifyPackageHash(string packagePath, string expectedHash)
    {
        using var packageStream = File.OpenRead(packagePath);
        var actualHash = SHA256.HashData(packageStream);
        // Parse has already required 64 hex characters, so this yields 32 bytes. FixedTimeEquals
        // returns false rather than throwing when the lengths differ.
        var expectedBytes = Convert.FromHexString(expectedHash);

        if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedBytes))
            throw new InvalidOperationException("The downloaded update failed SHA-256 verification.");
    }

    private static void ApplyUpdate(UpdateArguments options)
    {
        var target = Path.GetFullPath(options.TargetDirectory);
        // Trailing separators are trimmed because Directory.GetParent on C:\Apps\WG2Bot\ returns
        // C:\Apps\WG2Bot itself. After trimming, it returns C:\Apps.
        var parent = Directory.GetParent(target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName
            ?? throw new InvalidOperationException("The WG2Bot installation directory has no parent directory.");

        Directory.CreateDirectory(parent);
        // The staging directory sits in the same parent as the installation, with a random
        // 32-hex-digit name so it cannot clash with anything already there.
        var stagingDirectory = Path.Combine(parent, $".wg2bot-staging-{Guid.NewGuid():N}");
        // The backup name is the UTC time to the second, followed by -before- and the requested
        // version.
        var backupDirectory = Path.Combine(options.BackupRoot, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-before-{options.Version}");

        Directory.CreateDirectory(stagingDirectory);
        try
        {
            ExtractPackageSafely(options.PackagePath, stagingDirectory);
            // The release is fully extracted and checked before the installation is touched, so a
            // bad package fails with the existing files still in place.
            ValidateStagedRelease(stagingDirectory, options.Version);

            Directory.CreateDirectory(target);
            Directory.CreateDirectory(backupDirectory);

            var installationChanged = false;
            var installationBackedUp = false;
            try
            {
                // Set before the move, because a move that fails partway has already carried some
                // entries into the backup, and those must come back.
                installationChanged = true;
                MoveCurrentInstallationToBackup(target, backupDirectory);
                installationBackedUp = true;
                MoveDirectoryContents(stagingDirectory, target);
            }
            catch
            {
                if (installationChanged)
                {
                    Log("Installing the new release failed; restoring the previous installation.");
                    // Once the whole installation is in the backup, clears whatever part of the new
                    // release reached the target so that moving the backup back in cannot collide
                    // with existing names. Before that, the target still holds the files not yet
                    // backed up, and only the moved part comes back.
                    if (installationBackedUp)
                        RemoveManagedInstallationFiles(target);
                    MoveDirectoryContents(backupDirectory, target);
                }
                throw;
            }
        }
        finally
        {
            // Runs on both success and failure. After a successful install the staging directory
            // is empty; after a failed extraction it holds whatever had been written so far.
            TryDeleteDirectory(stagingDirectory);
        }
    }

    private static void ExtractPackageSafely(string packagePath, string stagingDirectory)
    {
        var stagingRoot = EnsureTrailingSeparator(Path.GetFullPath(stagingDirectory));
        using var archive = ZipFile.OpenRead(packagePath);

        // Rejects an empty archive, or one with more than 50,000 entries, before anything is
        // written.
        if (archive.Entries.Count == 0 || archive.Entries.Count > 50_000)
            throw new InvalidOperationException("The update archive contains an invalid number of files.");

        var totalUncompressedBytes = 0L;
        foreach (var entry in archive.Entries)
        {
            if (IsSymbolicLink(entry))
                throw new InvalidOperationException("The update archive contains an unsupported symbolic link: " + entry.FullName);

            // Sums the sizes declared in the archive entry by entry, so the 4 GiB cap can stop
            // extraction after earlier entries are already written. ApplyUpdate then deletes the
            // staging directory.
            totalUncompressedBytes += entry.Length;
            if (totalUncompressedBytes > 4L * 1024 * 1024 * 1024)
                throw new InvalidOperationException("The extracted update exceeds the maximum allowed size.");

            // ZIP names use forward slashes, so they are converted and resolved to an absolute
            // path. An entry named ../x.dll resolves into the staging directory's parent and fails
            // the prefix check.
            var destination = Path.GetFullPath(Path.Combine(stagingDirectory, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The update archive contains an unsafe path.");

            // An entry whose full name ends in a slash has an empty Name and stands for a
            // directory.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            var parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(parent))
                Directory.CreateDirectory(parent);

            // With overwrite off, two entries that resolve to the same file make ExtractToFile
            // throw instead of one silently replacing the other.
            entry.ExtractToFile(destination, overwrite: false);
        }
    }

    private static void ValidateStagedRelease(string stagingDirectory, string expectedVersion)
    {
        // Both the desktop executable and the release marker must sit at the top level of the
        // archive, not in a subfolder.
        var executablePath = Path.Combine(stagingDirectory, "WG2Bot.Desktop.exe");
        var markerPath = Path.Combine(stagingDirectory, "app-release.json");

        if (!File.Exists(executablePath) || !File.Exists(markerPath))
            throw new InvalidOperationException("The update package is incomplete.");

        using var marker = JsonDocument.Parse(File.ReadAllText(markerPath));
        if (!marker.RootElement.TryGetProperty("version", out var versionElement))
            throw new InvalidOperationException("The update package has no version marker.");

        // A JSON null version becomes empty, which fails parsing below. A non-string value makes
        // GetString throw instead.
        var actualVersion = versionElement.GetString()?.Trim() ?? string.Empty;
        // The expected version is parsed again here, although Parse has already rejected any value
        // Version.TryParse cannot read.
        if (!Version.TryParse(actualVersion, out var parsedActual) ||
            !Version.TryParse(expectedVersion, out var parsedExpected) ||
            !VersionsEquivalent(parsedActual, parsedExpected))
        {
            throw new InvalidOperationException("The update package version does not match the requested release.");
        }
    }

    /// <summary>
    /// Version reports -1 for a missing build or revision, so clamping to 0 makes 1.2 equal to
    /// 1.2.0 and 1.2.0.0. A version of 1.2.1 still differs from 1.2.
    /// </summary>
    private static bool VersionsEquivalent(Version left, Version right)
    {
        return left.Major == right.Major &&
               left.Minor == right.Minor &&
               Math.Max(left.Build, 0) == Math.Max(right.Build, 0) &&
               Math.Max(left.Revision, 0) == Math.Max(right.Revision, 0);
    }

    private static void MoveCurrentInstallationToBackup(string targetDirectory, string backupDirectory)
    {
        // Moves each top-level entry whole, so a subdirectory travels as one unit. Maintenance
        // files stay in the target and never enter the backup.
        foreach (var path in Directory.EnumerateFileSystemEntries(targetDirectory))
        {
            if (IsInstallerMaintenanceFile(path))
                continue;

            var destination = Path.Combine(backupDirectory, Path.GetFileName(path));
            MovePath(path, destination);
        }
    }

    private static void RemoveManagedInstallationFiles(string targetDirectory)
    {
        // Deletes everything the backup will bring back, while leaving the maintenance files that
        // MoveCurrentInstallationToBackup also left behind.
        foreach (var path in Directory.EnumerateFileSystemEntries(targetDirectory))
        {
            if (IsInstallerMaintenanceFile(path))
                continue;

            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
            else
                File.Delete(path);
        }
    }

    private static void MoveDirectoryContents(string sourceDirectory, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        // Only top-level entries are moved, each under its own name. File.Move and Directory.Move
        // as called here throw if the destination name already exists, which is why the target is
        // emptied before the staged files or the backup are moved in.
        foreach (var source in Directory.EnumerateFileSystemEntries(sourceDirectory))
        {
            var destination = Path.Combine(destinationDirectory, Path.GetFileName(source));
            MovePath(source, destination);
        }
    }

    private static void MovePath(string source, string destination)
    {
        // A path that is not an existing directory is treated as a file, so a path that has
        // vanished fails inside File.Move.
        if (Directory.Exists(source))
            Directory.Move(source, destination);
        else
            File.Move(source, destination);
    }

    private static bool IsInstallerMaintenanceFile(string path)
    {
        var fileName = Path.GetFileName(path);
        if (string.Equals(fileName, "WG2Bot.Launcher.ready", StringComparison.OrdinalIgnoreCase))
            return true;

        // Inno Setup uninstaller files are not application files to migrate.
        if (!fileName.StartsWith("unins", StringComparison.OrdinalIgnoreCase))
            return false;

        // For example, unins000.exe and unins000.dat match, while uninstall-notes.txt does not
        // because of its extension.
        var extension = Path.GetExtension(fileName);
        return extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".dat", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".msg", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSymbolicLink(ZipArchiveEntry entry)
    {
        // The high two bytes preserve Unix file type information in ZIP metadata.
        var unixFileType = (entry.ExternalAttributes >> 16) & 0xFFFF;
        // 0xF000 masks the Unix file-type bits and 0xA000 is the symbolic-link type. When the
        // upper bits are zero, the type is 0 and the entry is not treated as a link.
        return (unixFileType & 0xF000) == 0xA000;
    }

    private static void StartApplication(string restartPath)
    {
        if (!File.Exists(restartPath))
            throw new FileNotFoundException("The updated WG2Bot executable could not be found.", restartPath);

        // Shell execution starts the launcher as a separate process with its own folder as the
        // working directory, and the updater does not wait for it.
        Process.Start(new ProcessStartInfo
        {
            FileName = restartPath,
            WorkingDirectory = Path.GetDirectoryName(restartPath) ?? AppContext.BaseDirectory,
            UseShellExecute = true
        });
    }

    private static void CleanupOldBackups(string backupRoot, int retainedBackups)
    {
        try
        {
            if (!Directory.Exists(backupRoot))
                return;

            // Every directory under the backup root counts, not only those this updater made.
            // Sorting newest first by creation time means Skip keeps the retained count and
            // deletes the rest.
            var directories = new DirectoryInfo(backupRoot)
                .EnumerateDirectories()
                .OrderByDescending(directory => directory.CreationTimeUtc)
                .ToArray();

            // One failing deletion ends the loop, and any remaining old backups stay until a later
            // update.
            foreach (var obsolete in directories.Skip(retainedBackups))
                obsolete.Delete(recursive: true);
        }
        catch (Exception ex)
        {
            // The update is already installed; cleanup must not turn success into failure.
            Log($"Unable to clean old update backups: {ex.Message}");
        }
    }

    private static string EnsureTrailingSeparator(string path)
    {
        // C:\Apps\WG2Bot becomes C:\Apps\WG2Bot\, while a path already ending in either separator
        // is returned unchanged.
        return path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            Log($"Unable to remove '{path}': {ex.Message}");
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch (Exception ex)
        {
            Log($"Unable to remove '{path}': {ex.Message}");
        }
    }

    private static void Log(string message)
    {
        if (string.IsNullOrWhiteSpace(_logPath))
            return;

        try
        {
            var directory = Path.GetDirectoryName(_logPath);
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // Each message is appended as one line stamped with local time, and the file is opened
            // and closed on every call.
            File.AppendAllText(_logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
            // A failed log write should not mask the real update error.
        }
    }

    private static void ShowFailure(string message)
    {
        // A zero owner handle shows the box with no parent window. The call blocks until the user
        // dismisses it, so Main returns 1 only afterwards.
        MessageBox(nint.Zero, message, "WG2Bot Update", 0x00000010);
    }

    /// <summary>
    /// Holds the command line after validation, with every path made absolute, and Parse fills in
    /// all of its required properties.
    /// </summary>
    private sealed class UpdateArguments
    {
        public required string PackagePath { get; init; }
        public required string TargetDirectory { get; init; }
        public required string RestartPath { get; init; }
        public required int WaitProcessId { get; init; }
        public required string Version { get; init; }
        public required string Sha256 { get; init; }
        public required string BackupRoot { get; init; }
        public required string LogPath { get; init; }

        public static UpdateArguments Parse(string[] args)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Arguments come as --name value pairs, and an odd count or a name without the --
            // prefix throws. For example, with --package a.zip --target the loop reaches index 2,
            // and index 3 is past the end. A repeated name keeps its last value, names match
            // case-insensitively and unknown names are ignored.
            for (var index = 0; index < args.Length; index += 2)
            {
                if (index + 1 >= args.Length || !args[index].StartsWith("--", StringComparison.Ordinal))
                    throw new ArgumentException("The updater received invalid command-line arguments.");

                values[args[index]] = args[index + 1];
            }

            var packagePath = Required(values, "--package");
            var target = Required(values, "--target");
            var restart = Required(values, "--restart");
            var pid = Required(values, "--wait-pid");
            var version = Required(values, "--version");
            // The checksum is normalised to trimmed lowercase hex, so callers may pass uppercase
            // or surrounding spaces.
            var sha256 = Required(values, "--sha256").Trim().ToLowerInvariant();
            var backup = Required(values, "--backup-root");
            var log = Required(values, "--log");

            // Only positive process IDs are accepted, so WaitForApplicationExitAsync receives an
            // ID it can look up.
            if (!int.TryParse(pid, out var waitProcessId) || waitProcessId <= 0)
                throw new ArgumentException("The updater received an invalid process ID.");

            // The version is only checked here and kept as trimmed text, which later appears in
            // log lines and in the backup directory name.
            if (!System.Version.TryParse(version, out _))
                throw new ArgumentException("The updater received an invalid release version.");

            if (sha256.Length != 64 || sha256.Any(character => !Uri.IsHexDigit(character)))
                throw new ArgumentException("The updater received an invalid SHA-256 checksum.");

            return new UpdateArguments
            {
                PackagePath = Path.GetFullPath(packagePath),
                TargetDirectory = Path.GetFullPath(target),
                RestartPath = Path.GetFullPath(restart),
                WaitProcessId = waitProcessId,
                Version = version,
                Sha256 = sha256,
                BackupRoot = Path.GetFullPath(backup),
                LogPath = Path.GetFullPath(log)
            };
        }

        private static string Required(IReadOnlyDictionary<string, string> values, string key)
        {
            // A value that is only whitespace counts as missing, and accepted values are returned
            // trimmed.
            if (!values.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
                throw new ArgumentException($"The updater is missing {key}.");

            return value.Trim();
        }
    }
}
