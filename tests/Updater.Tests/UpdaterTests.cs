/*
 * Tests the updater end to end by running the built Updater executable as a child process against
 * a 1.0 installation in a fresh temporary folder. Release builds the installation and release
 * folders, Package or Zip turns one into update.zip, and Run passes a full set of options, some of
 * which a test replaces. Results are judged by exit code, standard error, the update log, and a
 * Snapshot of every file under the target taken before and after. Dispose removes the temporary
 * root and any backup folder made outside it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WG2Bot.Updater.Tests;

// Each test runs the built updater as its own process, with the arguments the application passes,
// on an installation, a release and a package made in a temporary folder.
public sealed class UpdaterTests : IDisposable
{
    private const string Launcher = "WG2Bot.Launcher.exe";
    private const string Desktop = "WG2Bot.Desktop.exe";

    /// <summary>
    /// Created before the constructor body runs, so the other paths can be combined from it; xUnit
    /// makes a new instance per test, so each test gets its own root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("updater-tests-").FullName;
    private readonly string _target;
    private readonly string _backups;
    private readonly string _log;
    private readonly string _otherVolumeBackups;

    public UpdaterTests()
    {
        _target = Path.Combine(_root, "app");
        _backups = Path.Combine(_root, "backups");
        _log = Path.Combine(_root, "update.log");
        // Uses the root's folder name under /dev/shm, a location apart from the target, and is
        // used only when a test passes it as --backup-root.
        _otherVolumeBackups = Path.Combine("/dev/shm", Path.GetFileName(_root));
        // The uninstaller and the ready marker are the files InstallsUpdate expects to stay in the
        // target and to be left out of the backup.
        Release(_target, "1.0", ("bin/old.dll", "old library"), ("unins000.exe", "uninstaller"), ("WG2Bot.Launcher.ready", "ready"));
    }

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
        // This folder exists only if the backup rollback case created it.
        if (Directory.Exists(_otherVolumeBackups))
            Directory.Delete(_otherVolumeBackups, recursive: true);
    }

    [Fact]
    public void InstallsUpdate()
    {
        // With these two older backups, the assertions below leave exactly two: the newer old one
        // and the new -before-2.0 one, so the 0.8 backup must be removed.
        Directory.CreateDirectory(Path.Combine(_backups, "20200101-000000-before-0.8"));
        Directory.CreateDirectory(Path.Combine(_backups, "20200102-000000-before-0.9"));
        var package = Package(Release(Path.Combine(_root, "release"), "2.0", ("bin/new.dll", "new library")));
        // Its ID goes to --wait-pid, and the test then checks that this process has exited once
        // the updater returns.
        using var application = Process.Start("sleep", "2");

        var (code, _) = Run(package, "--wait-pid", application.Id.ToString());

        Assert.Equal(0, code);
        Assert.True(application.HasExited);
        Assert.Equal("2.0 desktop", File.ReadAllText(Path.Combine(_target, Desktop)));
        Assert.True(File.Exists(Path.Combine(_target, "bin/new.dll")));
        Assert.False(File.Exists(Path.Combine(_target, "bin/old.dll")));
        Assert.True(File.Exists(Path.Combine(_target, "unins000.exe")));
        Assert.True(File.Exists(Path.Combine(_target, "WG2Bot.Launcher.ready")));
        var backups = Directory.GetDirectories(_backups).Select(path => Path.GetFileName(path)).ToArray();
        Assert.Equal(2, backups.Length);
        Assert.Contains("20200102-000000-before-0.9", backups);
        var backup = Path.Combine(_backups, backups.Single(name => name.EndsWith("-before-2.0")));
        Assert.Equal("1.0 desktop", File.ReadAllText(Path.Combine(backup, Desktop)));
        Assert.True(File.Exists(Path.Combine(backup, "bin/old.dll")));
        Assert.False(File.Exists(Path.Combine(backup, "unins000.exe")));
        Assert.False(File.Exists(Path.Combine(backup, "WG2Bot.Launcher.ready")));
        Assert.False(File.Exists(package));
        var started = Path.Combine(_target, "launcher-started.log");
        // Polls up to 100 times at 100 ms, about ten seconds, because the restart may finish after
        // the updater has already exited.
        for (var tries = 0; tries < 100 && !File.Exists(started); tries++)
            Thread.Sleep(100);
        Assert.True(File.Exists(started));
        var log = File.ReadAllText(_log);
        Assert.Contains("update to 2.0.", log);
        Assert.Contains("update completed successfully.", log);
    }

    [Theory]
    [InlineData("arguments", "invalid SHA-256 checksum")]
    [InlineData("root", "cannot be a drive root")]
    [InlineData("restart", "is not WG2Bot.Launcher.exe")]
    [InlineData("hash", "failed SHA-256 verification")]
    [InlineData("escape", "unsafe path")]
    [InlineData("symlink", "unsupported symbolic link")]
    [InlineData("empty", "invalid number of files")]
    [InlineData("duplicate", "already exists")]
    [InlineData("incomplete", "package is incomplete")]
    [InlineData("version", "does not match the requested release")]
    public void RefusesBadUpdate(string fault, string reason)
    {
        var release = Path.Combine(_root, "release");
        // The package cases build their own archive; every other case uses a valid 2.0 package,
        // and the version case builds 2.1 while --version stays 2.0.
        var package = fault switch
        {
            "escape" => Zip(archive => archive.CreateEntry("../x")),
            "symlink" => Zip(archive => archive.CreateEntry("link").ExternalAttributes = 0xA1FF << 16),
            "empty" => Zip(_ => { }),
            "duplicate" => Zip(archive => { archive.CreateEntry("a.txt"); archive.CreateEntry("a.txt"); }),
            "incomplete" => Zip(archive => archive.CreateEntry("app-release.json")),
            "version" => Package(Release(release, "2.1")),
            _ => Package(Release(release, "2.0")),
        };
        // Option and value pairs that replace Run's defaults; the root case also moves --restart
        // under /.
        string[] overrides = fault switch
        {
            "arguments" => ["--sha256", "not-hex"],
            "root" => ["--target", "/", "--restart", "/" + Launcher],
            "restart" => ["--restart", Path.Combine(_target, Desktop)],
            "hash" => ["--sha256", new string('0', 64)],
            _ => [],
        };
        // A refused update must leave every file under the target with the same name and content.
        var before = Snapshot();

        var (code, error) = Run(package, overrides);

        Assert.Equal(1, code);
        Assert.Contains(reason, error);
        Assert.Equal(before, Snapshot());
        // Argument errors come before the log path is known, so they reach only the message.
        if (fault != "arguments")
            Assert.Matches("Update failed: .*" + Regex.Escape(reason), File.ReadAllText(_log));
    }

    // Moving the release in fails on its uninstaller, which collides with the one that stays.
    // Moving the installation into a backup on another volume fails partway, on the bin folder.
    [Theory]
    [InlineData("release")]
    [InlineData("backup")]
    public void RestoresPreviousInstallationWhenMovingFails(string step)
    {
        var package = Package(Release(Path.Combine(_root, "release"), "2.0", ("unins000.exe", "new uninstaller")));
        var before = Snapshot();

        // Both cases use the same package; the backup case only sends backups to the other folder.
        var (code, _) = step == "backup" ? Run(package, "--backup-root", _otherVolumeBackups) : Run(package);

        Assert.Equal(1, code);
        // Equal snapshots show the rollback restored every file with its original content.
        Assert.Equal(before, Snapshot());
        Assert.Contains("restoring the previous installation", File.ReadAllText(_log));
    }

    // A release folder: the launcher stand-in, a placeholder desktop executable, app-release.json
    // with the version, and any extra files.
    private static string Release(string directory, string version, params (string Name, string Content)[] extra)
    {
        Directory.CreateDirectory(directory);
        // launcher.sh from the test output folder is copied under the launcher's executable name,
        // which is the file --restart points to by default.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "launcher.sh"), Path.Combine(directory, Launcher));
        File.WriteAllText(Path.Combine(directory, Desktop), version + " desktop");
        // Doubled braces in the interpolated string produce literal braces, so version 2.0 gives
        // {"version": "2.0"}.
        File.WriteAllText(Path.Combine(directory, "app-release.json"), $"{{\"version\": \"{version}\"}}");
        foreach (var (name, content) in extra)
        {
            // Creates parent folders for nested names such as bin/new.dll.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(directory, name))!);
            File.WriteAllText(Path.Combine(directory, name), content);
        }
        return directory;
    }

    private string Package(string release)
    {
        // Package and Zip both write update.zip in the root; InstallsUpdate checks that this file
        // is gone after a successful update.
        var package = Path.Combine(_root, "update.zip");
        ZipFile.CreateFromDirectory(release, package);
        return package;
    }

    private string Zip(Action<ZipArchive> fill)
    {
        var package = Path.Combine(_root, "update.zip");
        // Disposing the archive writes the complete file before Run hashes it.
        using (var archive = ZipFile.Open(package, ZipArchiveMode.Create))
            fill(archive);
        return package;
    }

    // Every file under the target, with its content.
    private SortedDictionary<string, string> Snapshot() => new(
        Directory.GetFiles(_target, "*", SearchOption.AllDirectories)
            .ToDictionary(path => Path.GetRelativePath(_target, path), File.ReadAllText),
        StringComparer.Ordinal);

    private (int Code, string Error) Run(string package, params string[] overrides)
    {
        // The defaults describe a valid update to 2.0, with the checksum taken from the package
        // file itself, so a run with no overrides should succeed.
        var values = new Dictionary<string, string>
        {
            ["--package"] = package,
            ["--target"] = _target,
            ["--restart"] = Path.Combine(_target, Launcher),
            // No process has this ID, so the updater does not wait.
            ["--wait-pid"] = int.MaxValue.ToString(),
            ["--version"] = "2.0",
            ["--sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))),
            ["--backup-root"] = _backups,
            ["--log"] = _log,
        };
        // Overrides are read as option and value pairs, each replacing or adding one entry.
        for (var index = 0; index < overrides.Length; index += 2)
            values[overrides[index]] = overrides[index + 1];

        // Standard error is redirected so a refusal's message can be matched.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Updater")) { RedirectStandardError = true };
        foreach (var (key, value) in values)
        {
            start.ArgumentList.Add(key);
            start.ArgumentList.Add(value);
        }
        using var updater = Process.Start(start)!;
        // Reading to the end before waiting keeps the child from blocking on a full error pipe.
        var error = updater.StandardError.ReadToEnd();
        updater.WaitForExit();
        return (updater.ExitCode, error);
    }
}
