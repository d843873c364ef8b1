/*
 * Shared test helpers. They create a throwaway client folder under the temp directory, write and
 * read files relative to it, record a file as a manifest Entry with its hash and size, and start a
 * built executable with standard error redirected.
 */
using System;
using System.Diagnostics;
using System.IO;
using BRIDETIA;
using Xunit;

// The launcher's windows share one message loop, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    public static readonly string Built = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>A new empty client folder with its BRIDETIA folder.</summary>
    public static string Client()
    {
        // A GUID in "N" form gives each call its own folder name, so tests do not share or
        // overwrite each other's files.
        var root = Path.Combine(Path.GetTempPath(), "bridetia-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "BRIDETIA"));
        return root;
    }

    public static string Write(string root, string path, string text)
    {
        var full = Path.Combine(root, path);
        // Missing parent folders are created first, so nested paths such as "data/new.dat" can be
        // written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllText(full, text);
        return full;
    }

    public static string Read(string root, string path) { return File.ReadAllText(Path.Combine(root, path)); }

    public static Entry Record(string root, string path)
    {
        var full = Path.Combine(root, path);
        return new Entry { Path = path, Hash = PatchEngine.FileHash(full), Size = new FileInfo(full).Length };
    }

    public static Process Start(string exe, string arguments)
    {
        // UseShellExecute must be false for RedirectStandardError to be allowed, and the working
        // directory is set to the executable's own folder.
        return Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(exe) });
    }
}
