/*
 * Runs Core.Run against a FolderTransport that serves a temp folder filled by Publish, and
 * Core.Recover against a journal written by hand. The constructor seeds the install root with
 * main.exe and Data/a.bmd and creates the served stable and files folders. xUnit builds a new
 * instance for each test, so every test gets fresh folders from Folder.Make. Run always checks
 * manifests with the public half of Keys.A, so publishing with Keys.B is expected to fail the
 * signature check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BrareLia;
using Xunit;

public class UpdateTests
{
    /// <summary>
    /// Serves the asked-for file out of a folder that the test fills; HttpsTransport's host can't be
    /// reached from a test.
    /// </summary>
    sealed class FolderTransport : ITransport
    {
        readonly string served;
        public FolderTransport(string served) { this.served = served; }
        public void Fetch(string relative, Stream output, long maximum)
        {
            // Applies the same CopyLimited limit as HttpsTransport but no path filter, joining the
            // requested name directly to the served folder.
            using (var input = File.OpenRead(Path.Combine(served, relative))) Core.CopyLimited(input, output, maximum);
        }
    }

    readonly string root = Folder.Make(), served = Folder.Make();

    public UpdateTests()
    {
        File.WriteAllText(Path.Combine(root, "main.exe"), "main antigo");
        Directory.CreateDirectory(Path.Combine(root, "Data"));
        File.WriteAllText(Path.Combine(root, "Data", "a.bmd"), "igual");
        Directory.CreateDirectory(Path.Combine(served, "stable"));
        Directory.CreateDirectory(Path.Combine(served, "files"));
    }

    /// <summary>
    /// Publishes the files under their hash and a manifest listing them, signed with key.
    /// </summary>
    Entry[] Publish(string key, long sequence, params string[] pathAndContent)
    {
        var entries = new List<Entry>();
        // Arguments alternate path and content, so the loop steps by two.
        for (int i = 0; i < pathAndContent.Length; i += 2)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(pathAndContent[i + 1]);
            // Stores the bytes under the hex SHA-256 plus ".bin", the same name the update asks
            // the transport for.
            var entry = new Entry { path = pathAndContent[i], size = bytes.Length, sha256 = Core.Hex(SHA256.Create().ComputeHash(bytes)) };
            File.WriteAllBytes(Path.Combine(served, "files", entry.sha256 + ".bin"), bytes);
            entries.Add(entry);
        }
        var manifest = new Manifest { sequence = sequence, version = "2.0", issuedUtc = DateTime.UtcNow.Ticks, files = entries.ToArray() };
        File.WriteAllBytes(Path.Combine(served, "stable", "manifest.json"), Core.Sign(manifest, key));
        return manifest.files;
    }

    string Run(Action<string, int> progress = null)
    {
        // WorkFor(root, null) is the work folder Run uses, and the tests call it again to find
        // downloads and installed.json.
        return Core.Run(root, Core.WorkFor(root, null), new FolderTransport(served), Keys.A[1], progress ?? delegate { });
    }

    [Fact]
    public void RunDownloadsTheDifferingFilesAndStopsAtTheBuiltInLicenceKey()
    {
        // Data/a.bmd is published with the content it already has, so only main.exe and
        // Data/Local/b.bmd differ, and only their two hashes are expected in downloads.
        Entry[] entries = Publish(Keys.A[0], 1, "main.exe", "main novo", "Data/a.bmd", "igual", "Data/Local/b.bmd", "novo");
        int reached = 0;
        // Keeps the highest progress value reported; the run is expected to stop at 65.
        var error = Assert.Throws<Exception>(() => Run((text, value) => reached = Math.Max(reached, value)));
        // The new main.exe has no licence signed with the built-in key, so publication stops
        // before any file is replaced and no Data/Local folder is created.
        Assert.Equal("A licenca nao corresponde ao main deste update. Publicacao interrompida.", error.Message);
        Assert.Equal(65, reached);
        string downloads = Path.Combine(Core.WorkFor(root, null), "downloads");
        Assert.Equal(new[] { entries[0].sha256 + ".bin", entries[2].sha256 + ".bin" }.OrderBy(n => n), Directory.GetFiles(downloads).Select(Path.GetFileName).OrderBy(n => n));
        Assert.Equal("main antigo", File.ReadAllText(Path.Combine(root, "main.exe")));
        Assert.False(Directory.Exists(Path.Combine(root, "Data", "Local")));
    }

    [Fact]
    public void RunRefusesAnotherKeyAnOlderSequenceAndAWrongDownload()
    {
        Publish(Keys.B[0], 1, "Data/a.bmd", "igual");
        Assert.Equal("Assinatura do update invalida.", Assert.Throws<Exception>(() => Run()).Message);

        // A receipt with sequence 5 makes a manifest with sequence 4 refused as older.
        File.WriteAllText(Path.Combine(Core.WorkFor(root, null), "installed.json"), "{\"sequence\":5,\"version\":\"5.0\"}");
        Publish(Keys.A[0], 4, "Data/a.bmd", "igual");
        Assert.StartsWith("O servidor ofereceu um update antigo.", Assert.Throws<Exception>(() => Run()).Message);

        // Sequence 5 equals the receipt and gets as far as download verification, so an equal
        // sequence is not refused; the served bytes are then replaced so the hash check fails.
        Entry changed = Publish(Keys.A[0], 5, "Data/a.bmd", "outro")[0];
        File.WriteAllText(Path.Combine(served, "files", changed.sha256 + ".bin"), "troca");
        Assert.Equal("Arquivo baixado nao passou na verificacao: Data/a.bmd", Assert.Throws<Exception>(() => Run()).Message);
        // After a failed verification, the installed file keeps its old content.
        Assert.Equal("igual", File.ReadAllText(Path.Combine(root, "Data", "a.bmd")));
    }

    [Fact]
    public void RecoverUndoesAnUnfinishedInstallButKeepsAFileChangedSince()
    {
        string work = Core.WorkFor(root, null), op = Guid.NewGuid().ToString("N");
        string replaced = Path.Combine(root, "Data", "a.bmd"), created = Path.Combine(root, "Data", "b.bmd");
        // Builds what an interrupted install leaves behind: a backup of a.bmd under
        // backups/op/0.bin, a.bmd overwritten, b.bmd newly created and a journal listing both.
        Directory.CreateDirectory(Path.Combine(work, "backups", op));
        File.Copy(replaced, Path.Combine(work, "backups", op, "0.bin"));
        string previous = Core.Hash(replaced);
        File.WriteAllText(replaced, "novo");
        File.WriteAllText(created, "criado");
        // b.bmd is marked as not having existed; its backup name is listed although nothing is
        // written there.
        var journal = new Journal { root = root, files = new[] {
            new Undo { path = "Data/a.bmd", existed = true, previousHash = previous, desiredHash = Core.Hash(replaced), backup = op + "/0.bin" },
            new Undo { path = "Data/b.bmd", existed = false, desiredHash = Core.Hash(created), backup = op + "/1.bin" } } };
        string journalPath = Path.Combine(work, "journal.json");
        File.WriteAllText(journalPath, Core.Json.Serialize(journal));

        // Recover is expected to restore a.bmd from its backup, delete b.bmd and then remove the
        // journal.
        Core.Recover(root, work);
        Assert.Equal("igual", File.ReadAllText(replaced));
        Assert.False(File.Exists(created));
        Assert.False(File.Exists(journalPath));

        File.WriteAllText(journalPath, Core.Json.Serialize(journal));
        // The new content matches neither the previous nor the desired hash, so Recover throws and
        // leaves both the file and the journal in place.
        File.WriteAllText(replaced, "terceiro");
        Assert.StartsWith("Arquivo alterado durante recuperacao", Assert.Throws<Exception>(() => Core.Recover(root, work)).Message);
        Assert.Equal("terceiro", File.ReadAllText(replaced));
        Assert.True(File.Exists(journalPath));
    }
}
