/*
 * Tests UpdateManager's local operations, each in the temporary folder that UpdaterTest creates.
 * The tests cover listing the publish folder's metadata, applying update_temp.zip, stopping and
 * starting pools through apppools.txt, and killing processes by name. The process test copies
 * /bin/sleep, so it needs a system that has that binary.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace BrareRia.Client.Updater.Tests;

public class UpdateManagerTests : UpdaterTest
{
    /// <summary>
    /// The client keeps the platform separator inside a path, so the expected paths are built with
    /// it.
    /// </summary>
    static readonly char Separator = Path.DirectorySeparatorChar;

    [Fact]
    public void GetFileMetadataListsPathsBelowThePublishFolderWithSizesAndHashes()
    {
        Write("publish/index.html", "hello");
        Write("publish/sub/a.txt", "abc");

        var files = Manager.GetFileMetadata().OrderBy(f => f.RelativePath).ToList();

        // The leading backslash is fixed, while inner separators follow the platform, so on Linux
        // sub/a.txt becomes "\sub/a.txt".
        Assert.Equal(["\\index.html", "\\sub" + Separator + "a.txt"], files.Select(f => f.RelativePath));
        Assert.Equal([5L, 3L], files.Select(f => f.Size));
        Assert.Equal("ungWv48Bz+pBQUDeXa4iI7ADYaOWF3qctBD/YfIAFa0=", files[1].Hash);
    }

    [Fact]
    public async Task ReplaceAppliesTheZipButKeepsExcludedFilesAndSkipsEntriesOutsideTheFolder()
    {
        string config = Write("publish/web.config", "client");
        // The zip holds a directory entry, a normal file, an excluded file and an entry that
        // climbs out of the folder with "../".
        using (var zip = new ZipArchive(File.Create("update_temp.zip"), ZipArchiveMode.Create))
            foreach (var (name, text) in new[] { ("empty/", ""), ("sub/a.txt", "new"), ("web.config", "server"), ("../evil.txt", "evil") })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);
        var done = new Reports<int>();

        await Manager.ReplaceServerFileToClient(new Reports<string>(), done);

        // The excluded web.config keeps "client", the empty/ entry becomes a directory,
        // ../evil.txt lands nowhere under Root, the zip is removed, and progress is reported once,
        // with 1.
        Assert.Equal("new", File.ReadAllText(Path.Combine(Root, "publish", "sub", "a.txt")));
        Assert.Equal("client", File.ReadAllText(config));
        Assert.True(Directory.Exists(Path.Combine(Root, "publish", "empty")));
        Assert.False(File.Exists(Path.Combine(Root, "evil.txt")));
        Assert.False(File.Exists("update_temp.zip"));
        Assert.Equal([1], done);
    }

    [Fact]
    public void AppPoolsAreStoppedAndStartedByName()
    {
        // The pool stub keeps states in apppools.txt in the current directory, which here is the
        // test's Root.
        File.WriteAllText("apppools.txt", "Other Started\nSampleApp Started\n");

        Manager.StopAppPool("SampleApp");
        Assert.True(Manager.IsAppPoolStopped("SampleApp"));
        Assert.False(Manager.IsAppPoolStopped("Other"));
        Manager.StartAppPool("SampleApp");
        Assert.False(Manager.IsAppPoolStopped("SampleApp"));

        // An unknown pool only makes AppPoolExists false, but StopAppPool throws
        // InvalidOperationException with "not found" in its message.
        Assert.False(Manager.AppPoolExists("Missing"));
        var error = Assert.Throws<InvalidOperationException>(() => Manager.StopAppPool("Missing"));
        Assert.Contains("not found", error.Message);
    }

    [Fact]
    public void KillProcessesByNameEndsEveryProcessOfThatName()
    {
        // a copy of sleep under a name that no other process has
        string name = "upd" + Guid.NewGuid().ToString("N").Substring(0, 8);
        File.Copy("/bin/sleep", name);
        using var process = Process.Start(Path.GetFullPath(name), "60");

        // Null means no error, and a second call with no such process left still gives null.
        Assert.Null(Manager.KillProcessesByName(name));
        // The process ending within five seconds shows the kill reached it.
        Assert.True(process.WaitForExit(5000));
        Assert.Null(Manager.KillProcessesByName(name));
    }
}
