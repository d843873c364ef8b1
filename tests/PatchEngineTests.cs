/*
 * Tests the signed-archive install path of PatchEngine. Patch builds a zip and an XML manifest
 * giving the size and SHA-256 of the archive and of each file, then signs the manifest bytes with
 * an RSA key. Each test applies or rejects such a patch in a fresh client folder, covering a
 * successful install, signature and path refusals, and rollback through the transaction journal.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BRIDETIA;
using Xunit;
using static Helpers;

public class PatchEngineTests
{
    /// <summary>
    /// Static, so every Patch call and every engine given its public key in this class share one
    /// key pair, generated anew for each test run.
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);

    /// <summary>Writes a signed manifest and its zip archive that set each path to its text; returns the manifest's path.</summary>
    static string Patch(params string[] pathsAndTexts)
    {
        var folder = Client();
        var zip = new MemoryStream();
        var files = new StringBuilder();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; disposal writes
        // the archive's end records, so zip.Length and ToArray afterwards cover the whole archive.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                var bytes = Encoding.UTF8.GetBytes(pathsAndTexts[i + 1]);
                using (var entry = archive.CreateEntry(pathsAndTexts[i]).Open()) entry.Write(bytes, 0, bytes.Length);
                // Paths are put into the XML attribute unescaped, so test paths must not contain
                // quotes, ampersands or angle brackets.
                files.Append("<file path=\"" + pathsAndTexts[i] + "\" size=\"" + bytes.Length + "\" sha256=\"" + Sha(bytes) + "\"/>");
            }
        File.WriteAllBytes(Path.Combine(folder, "patch.zip"), zip.ToArray());
        var manifest = Encoding.UTF8.GetBytes("<bridetia schema=\"1\" version=\"7\" archive=\"patch.zip\" size=\"" + zip.Length + "\" sha256=\"" + Sha(zip.ToArray()) + "\">" + files + "</bridetia>");
        var path = Path.Combine(folder, "manifest.xml");
        File.WriteAllBytes(path, manifest);
        // The signature covers the exact manifest bytes with SHA256 and sits beside it as
        // manifest.xml.sig; engines receive only the public half through ToXmlString(false).
        File.WriteAllBytes(path + ".sig", Key.SignData(manifest, "SHA256"));
        return path;
    }

    /// <summary>
    /// Produces uppercase hex with the dashes removed, for example "A1B2" from bytes A1 B2.
    /// </summary>
    static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""); }

    [Fact]
    public void SignedPatchInstallsItsFilesAndReturnsTheVersion()
    {
        var root = Client();
        Write(root, "a.dat", "old a");
        Assert.Equal("7", new PatchEngine(root, Key.ToXmlString(false)).Apply(Patch("a.dat", "new a", "data/b.dat", "new b")));
        Assert.Equal("new a", Read(root, "a.dat"));
        Assert.Equal("new b", Read(root, "data/b.dat"));
        // After a successful install the transaction folder is expected to be gone.
        Assert.False(Directory.Exists(Path.Combine(root, "BRIDETIA", "transaction")));
    }

    [Fact]
    public void PatchWithAnotherKeyOrAnUnsafePathIsRefused()
    {
        var root = Client();
        var other = new RSACryptoServiceProvider(2048).ToXmlString(false);
        Assert.Equal("Update signature rejected", Assert.Throws<InvalidDataException>(() => new PatchEngine(root, other).Apply(Patch("a.dat", "new a"))).Message);
        // A rejected signature must leave no patched file behind.
        Assert.False(File.Exists(Path.Combine(root, "a.dat")));
        Assert.Throws<InvalidDataException>(() => PatchEngine.SafePath(root, "../x"));
        // A device name such as "nul" is refused even with an extension.
        Assert.Equal("Reserved patch path", Assert.Throws<InvalidDataException>(() => PatchEngine.SafePath(root, "nul.txt")).Message);
    }

    [Fact]
    public void FailedInstallAndLeftJournalPutTheOldFilesBack()
    {
        var root = Client();
        Write(root, "a.dat", "old a");
        // The hook throws when b.dat is about to be replaced, after a.dat may already have been
        // replaced, so the install fails partway through.
        var engine = new PatchEngine(root, Key.ToXmlString(false)) { BeforeReplace = path => { if (path == "b.dat") throw new IOException("disk full"); } };
        Assert.Throws<IOException>(() => engine.Apply(Patch("a.dat", "new a", "b.dat", "new b")));
        Assert.Equal("old a", Read(root, "a.dat"));
        Assert.False(File.Exists(Path.Combine(root, "b.dat")));

        // An install that stopped partway leaves its journal and backups behind.
        Write(root, "BRIDETIA/transaction/journal.xml", "<transaction><file path=\"a.dat\" old=\"1\"/><file path=\"b.dat\" old=\"0\"/></transaction>");
        Write(root, "BRIDETIA/transaction/backup/a.dat", "backup a");
        Write(root, "b.dat", "half installed");
        engine.Recover();
        Assert.Equal("backup a", Read(root, "a.dat"));
        Assert.False(File.Exists(Path.Combine(root, "b.dat")));
        Assert.False(Directory.Exists(Path.Combine(root, "BRIDETIA", "transaction")));
    }
}
