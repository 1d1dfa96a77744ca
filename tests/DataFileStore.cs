/*
 * Tests FileStore, the image storage, by calling it directly on a settings folder that Store
 * writes for each test. Uploads are recognised by their leading bytes, so Image puts the PNG
 * signature in front of random bytes, which makes every call distinct unless the same array is
 * reused. The tests cover refusals, storing identical bytes once per space, quota accounting,
 * paging by cursor and tag, deletion even after the file has vanished from disk, and the free-disk
 * floor, which is checked only where a small tmpfs can be mounted.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using BelteZa;

namespace BelteZa.Tests;

/// <summary>FileStore's rules, on a settings folder of each test's own.</summary>
public class DataFileStore
{
    internal static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>An image of its own for each call: the PNG signature and random bytes.</summary>
    internal static byte[] Image(int size = 1000) => [.. Png, .. RandomNumberGenerator.GetBytes(size)];

    /// <summary>A settings folder with the storage switched on, its images kept in root (or beside it).</summary>
    private static string Store(Action<FileSettings>? change = null, string? root = null)
    {
        var folder = Temp.Folder();
        // By default the images go in an "images" folder inside the settings folder. change runs
        // before Save, so a test can preset limits or spaces.
        var s = new FileSettings { Enabled = true, Root = root ?? Path.Combine(folder, "images") };
        change?.Invoke(s);
        s.Save(folder);
        return folder;
    }

    [Fact]
    public void SniffingAndPutRefusals()
    {
        Assert.Equal("jpg", FileStore.Sniff([0xFF, 0xD8, 0xFF, 0xE0])?.Ext);
        Assert.Equal("png", FileStore.Sniff(Png)?.Ext);
        Assert.Equal("gif", FileStore.Sniff(Encoding.ASCII.GetBytes("GIF87a"))?.Ext);
        // A RIFF file counts as webp only with the WEBP form type; the WAVE one below returns
        // null, as does SVG text.
        Assert.Equal("webp", FileStore.Sniff(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WEBPVP8 "))?.Ext);
        Assert.Null(FileStore.Sniff(Encoding.ASCII.GetBytes("<svg xmlns='http://www.w3.org/2000/svg'/>")));
        Assert.Null(FileStore.Sniff(Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt ")));

        // MaxFileMB is 1, so Image(1024 * 1024), which is 1,048,584 bytes with the signature, goes
        // over the limit.
        var folder = Store(s => s.MaxFileMB = 1);
        Assert.Equal("Only images are accepted (jpg, png, gif, webp).", FileStore.Put(folder, "web", "", Encoding.ASCII.GetBytes("<html></html>"), "").Error);
        Assert.Equal("The file is empty.", FileStore.Put(folder, "web", "", [], "").Error);
        Assert.Equal("The file is larger than 1 MB.", FileStore.Put(folder, "web", "", Image(1024 * 1024), "").Error);
        // A space id with a space and capital letters is refused.
        Assert.Equal("Bad storage space.", FileStore.Put(folder, "Web Site", "", Image(), "").Error);
        Assert.StartsWith("A tag may have", FileStore.Put(folder, "web", "", Image(), "a tag").Error);
        Assert.Equal("That is not a file id.", FileStore.Get(folder, "web", "../index").Error);
        // Refused uploads add no space.
        Assert.Empty(FileSettings.Load(folder).Spaces);
        // The settings are rewritten with the storage switched off, which refuses every upload.
        new FileSettings { Enabled = false, Root = Path.Combine(folder, "images") }.Save(folder);
        Assert.Equal("File storage is switched off in BelteZa.", FileStore.Put(folder, "web", "", Image(), "").Error);
    }

    [Fact]
    public void SameBytesAreStoredOncePerSpace()
    {
        var folder = Store();
        var image = Image();
        // The label given with the first upload becomes the space's label.
        var first = FileStore.Put(folder, "web", "My site", image, "");
        var again = FileStore.Put(folder, "web", "My site", image, "");
        Assert.True(first.Ok && again.Ok);
        Assert.Equal((string?)first.Data!["id"], (string?)again.Data!["id"]);
        Assert.True((bool)again.Data["duplicate"]!);
        // The same bytes in another space get a different id.
        Assert.NotEqual((string?)first.Data["id"], (string?)FileStore.Put(folder, "other", "", image, "").Data!["id"]);
        // The space's use counts the stored bytes only once.
        Assert.Equal(image.Length, FileStore.UsedBy(folder, "web"));
        Assert.Equal("My site", FileSettings.Load(folder).Spaces.Single(s => s.Id == "web").Label);
    }

    [Fact]
    public void QuotaRefusesWhatWouldOverfillASpace()
    {
        // Only "web" has a 1 MB quota. The first upload of 716,808 bytes fits; a second one would
        // bring the total to 1,433,616 bytes, over 1,048,576.
        var folder = Store(s => s.Spaces.Add(new FileSpace { Id = "web", QuotaMB = 1 }));
        var image = Image(700 * 1024);
        Assert.True(FileStore.Put(folder, "web", "", image, "").Ok);
        Assert.StartsWith("This storage space is full", FileStore.Put(folder, "web", "", Image(700 * 1024), "").Error);
        // The same bytes again cost nothing, so they are still taken.
        Assert.True(FileStore.Put(folder, "web", "", image, "").Ok);
        // Other spaces keep the default quota.
        Assert.True(FileStore.Put(folder, "other", "", Image(700 * 1024), "").Ok);
        var status = FileStore.Status(folder, "web").Data!;
        // What is left is 1,048,576 - 716,808 = 331,768 bytes, because the repeated upload cost
        // nothing.
        Assert.Equal(1024 * 1024 - image.Length, (long)status["left"]!);
    }

    [Fact]
    public void ListPagesByCursorTagAndDelete()
    {
        var folder = Store();
        // Five uploads in order, and only the first two are tagged "cover".
        var ids = Enumerable.Range(0, 5).Select(i => (string)FileStore.Put(folder, "web", "", Image(), i < 2 ? "cover" : "").Data!["id"]!).ToArray();
        var page = FileStore.List(folder, "web", 0, 2, "").Data!;
        Assert.Equal(ids[..2], page["items"]!.AsArray().Select(x => (string)x!["id"]!));
        // A delete ahead of the cursor shifts nothing: the next page starts after the last one seen.
        Assert.True(FileStore.Delete(folder, "web", ids[2]).Ok);
        // next is a numeric cursor. After ids[2] is deleted, the page holds ids[3] and ids[4] and
        // has no further cursor.
        page = FileStore.List(folder, "web", (long)page["next"]!, 2, "").Data!;
        Assert.Equal(ids[3..], page["items"]!.AsArray().Select(x => (string)x!["id"]!));
        Assert.Null(page["next"]);
        // A limit of 0 still returns items: both cover-tagged files come back.
        Assert.Equal(2, FileStore.List(folder, "web", 0, 0, "cover").Data!["items"]!.AsArray().Count);
        Assert.Equal("No such file in this space.", FileStore.Get(folder, "web", ids[2]).Error);
        // An id from another space is not found in "other".
        Assert.Equal("No such file in this space.", FileStore.Get(folder, "other", ids[3]).Error);
        Assert.Equal(4, (long)FileStore.Status(folder, "web").Data!["files"]!);
        // A row whose file and folder have vanished from the disk is still removed.
        Directory.Delete(Path.Combine(folder, "images", "files", ids[4][..2], ids[4].Substring(2, 2)), true);
        Assert.True(FileStore.Delete(folder, "web", ids[4]).Ok);
        Assert.Equal(3, (long)FileStore.Status(folder, "web").Data!["files"]!);
    }

    [Fact]
    public void FreeSpaceFloorRefusesUploads()
    {
        // A 1 MB disk of its own; where this test may not mount one, there is nothing to check.
        var disk = Temp.Folder();
        // Mounting needs privileges. Where it fails, the test returns early and passes without
        // checking anything.
        if (!Run("mount", "-t", "tmpfs", "-o", "size=1m", "tmpfs", disk)) return;
        try
        {
            var folder = Store(root: disk);
            // Even a small image is refused, because the 1 MB disk leaves less free space than the
            // floor requires.
            Assert.Equal("The disk of the computer holding the files is almost full.", FileStore.Put(folder, "web", "", Image(), "").Error);
        }
        finally { Run("umount", disk); Directory.Delete(disk, true); }
    }

    private static bool Run(string file, params string[] args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
            // Returns false on a timeout or a nonzero exit code. A Win32Exception, raised when the
            // program cannot be started, also gives false.
            return p.WaitForExit(10_000) && p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
}
