/*
 * Black-box tests for a backup program, run as a separate process through a stub script on input
 * built under a per-test temporary folder. Program first gives every entry the same whole-second
 * time with find and touch, then starts the stub. The tests check exit codes, console output, the
 * JSON manifest and a log file beside the destination. One test checks a full verified copy, and
 * the other checks each refusal and its message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

// Runs the built program through stubs/run, one process a run, on input made in a temporary folder.
public class BackupTests : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test binary folder until a folder holding stubs/run
    /// appears.
    /// </summary>
    private static readonly string Start = Path.Combine(Root(AppContext.BaseDirectory), "stubs", "run");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, which Dispose
    /// removes recursively.
    /// </summary>
    private readonly string Temp = Directory.CreateTempSubdirectory("backup-").FullName;

    public void Dispose() { Directory.Delete(Temp, true); }
    private static string Root(string folder) { return File.Exists(Path.Combine(folder, "stubs", "run")) ? folder : Root(Path.GetDirectoryName(folder)); }
    private static (int Code, string Output) Run(string file, params string[] args)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using (var process = Process.Start(start)) {
            // Output is read to the end before waiting, so a full pipe buffer cannot stall the
            // child process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
    // Mono sets times to the microsecond, so every file, folder and link gets whole-second times first.
    private (int Code, string Output) Program(params string[] args)
    {
        // -h touches the links themselves rather than their targets, and the trailing + batches
        // paths into few touch calls.
        Assert.Equal(0, Run("find", Temp, "-exec", "touch", "-h", "-d", "@1700000000", "{}", "+").Code);
        return Run(Start, args);
    }
    private string Make(string relative, string text)
    {
        string path = Path.Combine(Temp, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void BacksUpVerifiedCopyFollowingCacheJunction()
    {
        string source = Path.Combine(Temp, "src"), destination = Path.Combine(Temp, "dst"), outside = Path.Combine(Temp, "outside");
        Make("src/app/bin/a.dll", "binary");
        Make("src/app/readme.txt", "read me");
        File.SetUnixFileMode(Make("src/data/settings/ro.cfg", "fixed"), UnixFileMode.UserRead);
        Directory.CreateDirectory(Path.Combine(source, "empty"));
        Make("outside/c.txt", "cached");
        File.CreateSymbolicLink(Path.Combine(source, "cache"), outside);

        // The destination does not exist yet, since the program requires a new folder.
        Assert.Equal(0, Program("-Source", source, "-Destination", destination).Code);
        var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(destination, "velvorio-backup-manifest.json"))).RootElement;
        Assert.True(manifest.GetProperty("Verified").GetBoolean());
        var cache = manifest.GetProperty("Directories").EnumerateArray().Single(item => item.GetProperty("Path").GetString() == "cache");
        // The manifest records the link's fully resolved target, so realpath resolves the expected
        // path the same way.
        Assert.Equal(Run("realpath", outside).Output.Trim(), cache.GetProperty("Target").GetString());
        var files = manifest.GetProperty("Files").EnumerateArray().ToList();
        // The four are a.dll, readme.txt, ro.cfg and c.txt reached through the cache link, and the
        // empty folder adds none.
        Assert.Equal(4, files.Count);
        foreach (var file in files) {
            string before = Path.Combine(source, file.GetProperty("Path").GetString()), after = Path.Combine(destination, file.GetProperty("Path").GetString());
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(before))), file.GetProperty("SHA256").GetString());
            Assert.Equal(File.ReadAllBytes(before), File.ReadAllBytes(after));
            Assert.Equal(File.GetLastWriteTimeUtc(before), File.GetLastWriteTimeUtc(after));
        }
        // The owner-read-only mode must survive the copy.
        Assert.Equal(UnixFileMode.UserRead, File.GetUnixFileMode(Path.Combine(destination, "data/settings/ro.cfg")));
        Assert.True(Directory.Exists(Path.Combine(destination, "empty")));
        // The log sits beside the destination, not inside it, and the 24 bytes are 6 + 7 + 5 + 6
        // from binary, read me, fixed and cached.
        Assert.EndsWith(" Verified complete backup: 4 files; 24 bytes.", File.ReadAllLines(destination + "-native-backup.log").Last());
    }

    [Fact]
    public void RefusesWithExitOneAndReason()
    {
        string source = Path.Combine(Temp, "src"), outside = Path.GetDirectoryName(Make("outside/c.txt", "cached")), fresh = Path.Combine(Temp, "new");
        Make("src/app/a.dll", "binary");
        // Every refusal must exit 1 and end its output with the reason after a FAILED at prefix.
        void Refused(string message, params string[] args)
        {
            var result = Program(args);
            Assert.Equal(1, result.Code);
            Assert.Contains("FAILED at ", result.Output);
            Assert.EndsWith(": " + message, result.Output.TrimEnd());
        }
        // No arguments at all.
        Refused("Expected -Source <directory> -Destination <new directory>.");
        Refused("Use ordinary drive or UNC paths, not device namespaces.", "-Source", @"\\?\C:\x", "-Destination", fresh);
        Refused("Source installation is missing.", "-Source", Path.Combine(Temp, "missing"), "-Destination", fresh);
        // outside already exists, so it is not a new destination.
        Refused("Backup destination must be new and outside the installation.", "-Source", source, "-Destination", outside);
        Refused("Backup destination must be new and outside the installation.", "-Source", source, "-Destination", Path.Combine(source, "app", "new"));
        // Only a top-level cache link to a folder is accepted, as in the other test, so a nested
        // link, another name and a link to a file are each refused.
        foreach (var (link, target, message) in new[] {
            ("app/cache", outside, "Unexpected nested/unknown data junction: app/cache"),
            ("other", outside, "Unexpected nested/unknown data junction: other"),
            ("cache", Path.Combine(outside, "c.txt"), "Unexpected file alias: cache") }) {
            File.CreateSymbolicLink(Path.Combine(source, link), target);
            Refused(message, "-Source", source, "-Destination", fresh);
            // The same reason must also be the last line of the log beside the destination.
            Assert.EndsWith(": " + message, File.ReadAllLines(fresh + "-native-backup.log").Last());
            // Removing the link leaves the source with only app/a.dll for the next case.
            File.Delete(Path.Combine(source, link));
        }
    }
}
