/*
 * Makes a verified copy of a directory tree in a new destination. Main checks the two paths.
 * Inventory then walks the source and fills the shared Files and Directories lists with each
 * entry's size, SHA-256 digest, timestamps and junction target. After a free-space check, Copy
 * runs robocopy. Main then re-hashes every source and copied file against its recorded digest,
 * restores file times, writes a JSON manifest into the destination and sets directory times last.
 * Messages go to the console and to a log beside the destination, and CurrentPath names the last
 * inventoried entry for the failure message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class Backup
{
    /// <summary>
    /// One MiB, used both as the FileStream buffer size and as the hashing chunk.
    /// </summary>
    private const int Block = 1024 * 1024;
    private static string LogPath;
    private static string CurrentPath;
    /// <summary>
    /// Filled by Inventory in enumeration order, so a directory's entry comes before its children.
    /// Creation and Written hold TimeValue strings, and Main serializes both lists into the
    /// manifest.
    /// </summary>
    private static readonly List<Dictionary<string,object>> Files = new List<Dictionary<string,object>>();
    private static readonly List<Dictionary<string,object>> Directories = new List<Dictionary<string,object>>();
    /// <summary>
    /// One buffer is shared by every Hash call, so only one file is hashed at a time.
    /// </summary>
    private static readonly byte[] ReadBuffer = new byte[Block];
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr security, uint mode, uint flags, IntPtr template);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern uint GetFinalPathNameByHandleW(IntPtr handle, StringBuilder buffer, uint length, uint flags);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern bool GetDiskFreeSpaceExW(string directory, out ulong available, out ulong total, out ulong free);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Opens the reparse directory itself for attribute access only and asks for its final path,
    /// which is the target the junction points to. A return of zero, or one at or above the
    /// capacity (the size the call would need), counts as failure. The leading \\?\ is stripped.
    /// </summary>
    private static string ResolvedDirectory(string path)
    {
        var handle = CreateFileW(path, 0x80U, 7U, IntPtr.Zero, 3U, 0x02000000U, IntPtr.Zero);
        if (handle == new IntPtr(-1)) throw new IOException("Cannot resolve data junction: " + path);
        try {
            var value = new StringBuilder(32768);
            uint count = GetFinalPathNameByHandleW(handle, value, (uint)value.Capacity, 0);
            if (count == 0 || count >= value.Capacity) throw new IOException("Data junction resolution failed.");
            string text = value.ToString();
            return text.StartsWith(@"\\?\", StringComparison.Ordinal) ? text.Substring(4) : text;
        } finally { CloseHandle(handle); }
    }
    /// <summary>
    /// Turns a path into extended-length form so paths over the classic limit still work. For
    /// example, C:\a becomes \\?\C:\a and \\srv\share becomes \\?\UNC\srv\share. A path that is
    /// already prefixed is returned as is.
    /// </summary>
    private static string IoPath(string path)
    {
        if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
            return path;
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
            return @"\\?\UNC\" + path.Substring(2);
        return @"\\?\" + path;
    }
    private static void Log(string message)
    {
        // Until Main sets LogPath, messages reach only the console. Each line starts with a
        // round-trip UTC stamp and is written as UTF-8 without a BOM.
        if (LogPath != null)
            File.AppendAllText(IoPath(LogPath), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine, new UTF8Encoding(false));
        Console.WriteLine(message);
    }
    /// <summary>
    /// Streams the file through SHA-256 in 1 MiB chunks and closes with an empty final block.
    /// Returns 64 uppercase hex characters with no dashes.
    /// </summary>
    private static string Hash(string path)
    {
        using (var input = new FileStream(IoPath(path), FileMode.Open, FileAccess.Read, FileShare.Read, Block, FileOptions.SequentialScan))
        using (var sha = SHA256.Create()) {
            int count;
            while ((count = input.Read(ReadBuffer, 0, ReadBuffer.Length)) != 0)
                sha.TransformBlock(ReadBuffer, 0, count, ReadBuffer, 0);
            sha.TransformFinalBlock(new byte[0], 0, 0);
            return BitConverter.ToString(sha.Hash).Replace("-", "");
        }
    }
    /// <summary>
    /// Times are stored as decimal FILETIME tick counts in the invariant culture. This makes round
    /// trips exact and lets the later checks compare times as strings.
    /// </summary>
    private static string TimeValue(DateTime value) { return value.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture); }
    private static DateTime FromTime(object value) { return DateTime.FromFileTimeUtc(long.Parse((string)value, CultureInfo.InvariantCulture)); }
    /// <summary>
    /// Depth 0 with an empty relative path is the source root. Each directory is recorded before
    /// its entries are walked.
    /// </summary>
    private static void Inventory(string directory, string relative, int depth)
    {
        directory = IoPath(directory);
        CurrentPath = directory;
        var info = new DirectoryInfo(directory);
        var directoryJunction = (info.Attributes & FileAttributes.ReparsePoint) != 0;
        // A junction directory records its resolved target, yet recursion still passes through it,
        // so its files are inventoried under the junction's own relative path.
        Directories.Add(new Dictionary<string,object> { { "Path", relative }, { "Creation", TimeValue(info.CreationTimeUtc) }, { "Written", TimeValue(info.LastWriteTimeUtc) }, { "Target", directoryJunction ? ResolvedDirectory(directory) : null } });
        foreach (string path in Directory.EnumerateFileSystemEntries(directory)) {
            CurrentPath = path;
            string name = Path.GetFileName(path);
            string entryRelative = relative.Length == 0 ? name : Path.Combine(relative, name);
            var attributes = File.GetAttributes(path);
            bool junction = (attributes & FileAttributes.ReparsePoint) != 0;
            if ((attributes & FileAttributes.Directory) != 0) {
                // A junction is allowed only directly under the root and only if it is named
                // cache, logs or web, in any case. A junction anywhere else, or a deeper one,
                // aborts the run.
                if (junction && (depth != 0 || !new[] { "cache", "logs", "web" }.Contains(name, StringComparer.OrdinalIgnoreCase))) throw new IOException("Unexpected nested/unknown data junction: " + entryRelative);
                Inventory(path, entryRelative, depth + 1);
            } else {
                // A file that is a reparse point is refused.
                if (junction) throw new IOException("Unexpected file alias: " + entryRelative);
                var file = new FileInfo(path);
                long bytes = file.Length;
                DateTime written = file.LastWriteTimeUtc;
                string digest = Hash(path);
                // Size and write time are read before hashing and checked again after Refresh. Any
                // change while the file was being read aborts the run, so the recorded digest
                // belongs to the recorded size.
                file.Refresh();
                if (file.Length != bytes || file.LastWriteTimeUtc != written) throw new IOException("Source changed during inventory: " + entryRelative);
                Files.Add(new Dictionary<string,object> { { "Path", entryRelative }, { "Size", bytes }, { "SHA256", digest }, { "Creation", TimeValue(file.CreationTimeUtc) }, { "Written", TimeValue(written) } });
                if (Files.Count % 100 == 0) Log("Inventoried " + Files.Count + " files.");
            }
        }
    }
    private static void Copy(string source, string destination)
    {
        // /E copies subdirectories, empty ones included. /COPY:DAT and /DCOPY:DAT keep data,
        // attributes and timestamps. /R:1 /W:1 allow one retry after one second. The robocopy log
        // is written beside the destination.
        var start = new ProcessStartInfo { FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "robocopy.exe"), Arguments = "\"" + source + "\" \"" + destination + "\" /E /COPY:DAT /DCOPY:DAT /R:1 /W:1 /NP /NFL /NDL /BYTES /LOG:\"" + destination + "-robocopy.log\"", UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
        // Robocopy exit codes below 8 are treated as success. Any code of 8 or more throws.
        using (var process = Process.Start(start)) { process.WaitForExit(); if (process.ExitCode >= 8) throw new IOException("Backup copy failed (robocopy " + process.ExitCode + ")."); }
    }
    private static void RestoreFileTimes(string path, Dictionary<string, object> item)
    {
        path = IoPath(path);
        var original = File.GetAttributes(path);
        bool readOnly = (original & FileAttributes.ReadOnly) != 0;
        // ReadOnly is cleared around the time writes. If it was the only attribute, the result
        // would be zero, so Normal is used instead. The finally block puts the original attributes
        // back even if a set throws.
        if (readOnly) {
            var writable = original & ~FileAttributes.ReadOnly;
            File.SetAttributes(path, writable == 0 ? FileAttributes.Normal : writable);
        }
        try {
            File.SetCreationTimeUtc(path, FromTime(item["Creation"]));
            File.SetLastWriteTimeUtc(path, FromTime(item["Written"]));
        } finally { if (readOnly) File.SetAttributes(path, original); }
        // Reads both times back and compares their strings with the recorded values, so a copy
        // that kept the wrong time fails.
        if (TimeValue(File.GetCreationTimeUtc(path)) != (string)item["Creation"] || TimeValue(File.GetLastWriteTimeUtc(path)) != (string)item["Written"]) throw new IOException("Backup file timestamp mismatch: " + path);
    }
    private static int Main(string[] args)
    {
        // Turns off legacy path handling and the long-path block, so \\?\ paths longer than the
        // classic limit are accepted.
        AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
        AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        try {
            if (args.Length != 4 || args[0] != "-Source" || args[2] != "-Destination") throw new ArgumentException("Expected -Source <directory> -Destination <new directory>.");
            // Device-namespace prefixes are refused, even when typed with forward slashes, because
            // IoPath adds the prefix itself.
            foreach (string supplied in new[] { args[1], args[3] }) {
                string normalized = supplied.Replace('/', '\\');
                if (normalized.StartsWith(@"\\?\", StringComparison.Ordinal) || normalized.StartsWith(@"\\.\", StringComparison.Ordinal)) throw new ArgumentException("Use ordinary drive or UNC paths, not device namespaces.");
            }
            // The trailing separator is trimmed so later prefix checks and Combine calls are
            // consistent. With source C:\App, the destination C:\App\bak is refused but
            // C:\Application passes, because the check appends a separator.
            string source = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar);
            string destination = Path.GetFullPath(args[3]).TrimEnd(Path.DirectorySeparatorChar);
            if (!Directory.Exists(IoPath(source))) throw new IOException("Source installation is missing.");
            if (destination.Equals(source, StringComparison.OrdinalIgnoreCase) || destination.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Directory.Exists(IoPath(destination)) || File.Exists(IoPath(destination))) throw new IOException("Backup destination must be new and outside the installation.");
            // Only the destination's parent is created. The destination itself must not exist yet
            // and is made by robocopy.
            Directory.CreateDirectory(IoPath(Path.GetDirectoryName(destination)));
            LogPath = destination + "-native-backup.log";
            Log("Inventory and SHA-256 verification started with 1 MiB hash blocks.");
            Inventory(source, "", 0);
            long bytes = Files.Sum(item => (long)item["Size"]);
            // Free space is read at the destination volume's root, which ends in exactly one
            // separator.
            if (!GetDiskFreeSpaceExW(Path.GetPathRoot(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, out ulong available, out _, out _)) throw new Win32Exception();
            // Needs the total file size plus 1 GiB. For example, 5 GiB of files needs 6 GiB
            // available.
            if (available < (ulong)bytes + 1024UL * 1024 * 1024) throw new IOException("Not enough free backup space.");
            Log("Copying " + Files.Count + " files; " + bytes + " bytes.");
            Copy(source, destination);
            int verified = 0;
            foreach (var item in Files) {
                string relative = (string)item["Path"];
                string before = Path.Combine(source, relative);
                string after = Path.Combine(destination, relative);
                // The source must still match its inventory digest, and the copy must match it
                // too.
                if (Hash(before) != (string)item["SHA256"] || Hash(after) != (string)item["SHA256"]) throw new IOException("Source/backup content changed: " + relative);
                RestoreFileTimes(after, item);
                if (++verified % 100 == 0) Log("Verified source/copy hashes and timestamps: " + verified + "/" + Files.Count);
            }
            var manifest = new Dictionary<string,object> { { "Source", source }, { "Destination", destination }, { "Bytes", bytes }, { "Files", Files }, { "Directories", Directories }, { "Verified", true }, { "CompletedUtc", DateTime.UtcNow.ToString("o") }, { "Engine", "native-large-blocks-v1" } };
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            File.WriteAllText(IoPath(Path.Combine(destination, "velvorio-backup-manifest.json")), serializer.Serialize(manifest), new UTF8Encoding(false));
            // Longest relative paths are handled first, so children get their times before their
            // parents, and the root (length 0) is handled last. The manifest is written before
            // this loop, so creating it does not leave the root's restored write time changed.
            foreach (var item in Directories.OrderByDescending(item => ((string)item["Path"]).Length)) {
                string path = IoPath(((string)item["Path"]).Length == 0 ? destination : Path.Combine(destination, (string)item["Path"]));
                Directory.SetCreationTimeUtc(path, FromTime(item["Creation"]));
                Directory.SetLastWriteTimeUtc(path, FromTime(item["Written"]));
                if (TimeValue(Directory.GetCreationTimeUtc(path)) != (string)item["Creation"] || TimeValue(Directory.GetLastWriteTimeUtc(path)) != (string)item["Written"]) throw new IOException("Backup directory timestamp mismatch: " + path);
            }
            Log("Verified complete backup: " + Files.Count + " files; " + bytes + " bytes.");
            return 0;
        } catch (Exception error) { try { Log("FAILED at " + CurrentPath + ": " + error.Message); } catch { } return 1; }
    }
}
