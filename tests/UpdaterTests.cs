/*
 * Runs Updater directly against served folders and checks the results on disk. StartAsync returns
 * true when a sync succeeds. FilesToDownload then holds the files that run chose to fetch, and the
 * Error event reports the exception behind a false result. The first test runs two syncs over one
 * folder to show which local files are replaced, unpacked, deleted or kept. The second serves a
 * repository.json whose path leads outside the folder.
 */
using System.IO.Compression;
using BeldeBex.Models;

namespace BeldeBex.Tests;

/// <summary>
/// The synchronization that the splash runs on boot/ and Play runs on the modpack.
/// </summary>
public class UpdaterTests
{
    private static readonly string Modpack = Path.Join(TestSetup.Data, "modpack");

    [Fact]
    public async Task Updater_DownloadsUnpacksAndCleans_ThenFollowsTheRules()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Join(folder, "@mod_a"));
        // A file inside a mod folder that the server doesn't list must be deleted.
        File.WriteAllText(Path.Join(folder, "@mod_a", "stray.pbo"), "not on the server");
        // A file outside the mod folders must be kept.
        File.WriteAllText(Path.Join(folder, "game.cfg"), "outside the mod folders");

        Assert.True(await new Updater(folder, $"{TestSetup.Url}/modpack").StartAsync());
        string a = Path.Join(folder, "@mod_a", "addons", "a.pbo");
        Assert.Equal(File.ReadAllText(Path.Join(Modpack, "@mod_a", "addons", "a.pbo")), File.ReadAllText(a));
        // The server holds b.pbo only gzipped; the sync stores the unpacked bytes under the name
        // without .gz.
        using (var gzip = new GZipStream(File.OpenRead(Path.Join(Modpack, "@mod_b", "addons", "b.pbo.gz")), CompressionMode.Decompress))
        using (var unpacked = new StreamReader(gzip))
        {
            Assert.Equal(unpacked.ReadToEnd(), File.ReadAllText(Path.Join(folder, "@mod_b", "addons", "b.pbo")));
        }
        Assert.False(File.Exists(Path.Join(folder, "@mod_b", "addons", "b.pbo.gz")));
        Assert.False(File.Exists(Path.Join(folder, "@mod_a", "stray.pbo")));
        Assert.True(File.Exists(Path.Join(folder, "game.cfg")));

        // Same sizes, other bytes: rules.json checks .pbo by hash; mod.cpp keeps the size check.
        string original = File.ReadAllText(a);
        // Same length, different bytes, so only a hash check can tell a.pbo has changed.
        File.WriteAllText(a, new string('x', original.Length));
        string modCpp = Path.Join(folder, "@mod_a", "mod.cpp");
        File.WriteAllText(modCpp, new string('x', File.ReadAllText(modCpp).Length));
        // A read-only local file (immutable, as root may write any other) is only read.
        System.Diagnostics.Process.Start("chattr", new[] { "+i", modCpp })!.WaitForExit();
        try
        {
            var updater = new Updater(folder, $"{TestSetup.Url}/modpack");
            // On the second run only a.pbo is fetched again. mod.cpp is changed but the same size,
            // so it is not rewritten, and the immutable flag never gets in the way.
            Assert.True(await updater.StartAsync());
            Assert.Equal(new[] { "@mod_a/addons/a.pbo" }, updater.FilesToDownload.Select(file => file.RemoteFile.Path));
            // The download restores a.pbo's original content.
            Assert.Equal(original, File.ReadAllText(a));
        }
        finally
        {
            // Clears the immutable flag so the file can be changed or removed again.
            System.Diagnostics.Process.Start("chattr", new[] { "-i", modCpp })!.WaitForExit();
        }
    }

    [Fact]
    public async Task Updater_RefusesAPathOutsideItsFolder()
    {
        // A separate served folder holds only the bad repository.json, leaving the real modpack
        // alone.
        Directory.CreateDirectory(Path.Join(TestSetup.Data, "outside"));
        File.WriteAllText(Path.Join(TestSetup.Data, "outside", "repository.json"), "{ \"Files\": [ { \"Path\": \"../escape.txt\", \"Size\": 1 } ] }");
        string folder = Directory.CreateTempSubdirectory().FullName;
        var updater = new Updater(folder, $"{TestSetup.Url}/outside");
        Exception? error = null;
        // The handler keeps the exception that StartAsync reports.
        updater.Error += (sender, e) => error = e;

        Assert.False(await updater.StartAsync());
        Assert.IsType<InvalidDataException>(error);
        // Nothing was written one level above the target folder.
        Assert.False(File.Exists(Path.Join(folder, "..", "escape.txt")));
    }
}
