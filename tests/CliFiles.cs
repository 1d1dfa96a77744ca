/*
 * Runs the files commands through a fresh Cli and checks the image storage's settings: a folder
 * must be chosen before the storage is switched on, the status text reflects each change, and the
 * quota and largest-file limits come with their own exit codes.
 */
namespace BelteZa.Tests;

/// <summary>The files commands (the image storage), typed as a user types them.</summary>
public class CliFiles
{
    [Fact]
    public void FolderOnOffAndStatus()
    {
        using var cli = new Cli();
        Assert.Contains("(not chosen: files folder <path>)", cli.Run("files", "status").Out);
        // Switching the storage on before a folder is chosen is refused with 2.
        var refused = cli.Run("files", "on");
        Assert.Equal(2, refused.Code);
        Assert.Contains("choose the folder first", refused.Err);

        var dir = Path.Combine(cli.Data, "images");
        // Choosing the folder also creates it.
        Assert.Equal(0, cli.Run("files", "folder", dir).Code);
        Assert.True(Directory.Exists(dir));
        Assert.Equal(0, cli.Run("files", "on").Code);
        var on = cli.Run("files", "status");
        Assert.Equal(0, on.Code);
        Assert.Contains("Image storage:       ON", on.Out);
        Assert.Contains("Folder:              " + dir, on.Out);
        Assert.Equal(0, cli.Run("files", "off").Code);
        Assert.Contains("Image storage:       off", cli.Run("files", "status").Out);
    }

    [Fact]
    public void QuotasAndLargestFile()
    {
        using var cli = new Cli();
        // A website's space is listed once its key has made a call; here it is written as that call would.
        var f = FileSettings.Load(cli.Data);
        f.Spaces.Add(new FileSpace { Id = "sp1", Label = "my photos" });
        f.Save(cli.Data);

        Assert.Equal(0, cli.Run("files", "quota", "sp1", "120").Code);
        Assert.Equal(1, cli.Run("files", "quota", "nope", "120").Code);
        // An unknown space gives 1, and a quota of 0 MB is refused with 2.
        Assert.Equal(2, cli.Run("files", "quota", "sp1", "0").Code);
        Assert.Equal(0, cli.Run("files", "default-quota", "300").Code);
        Assert.Equal(2, cli.Run("files", "max-file", "0").Code);
        // The largest-file limit rejects both 0 and 9, and 3 is accepted.
        Assert.Equal(2, cli.Run("files", "max-file", "9").Code);
        Assert.Equal(0, cli.Run("files", "max-file", "3").Code);

        var status = cli.Run("files", "status").Out;
        Assert.Contains("largest image 3 MB; a new website gets 300 MB", status);
        // The 120 MB quota set on sp1 shows with its current use of 0 MB.
        Assert.Contains("0 MB of 120 MB", status);
    }
}
