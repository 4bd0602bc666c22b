using System.IO.Compression;
using System.Net;
using System.Windows.Forms;

namespace BrareRia.Client.Updater.Tests;

// Runs UpdateManager and MainForm against the update server stand-in, on a release that each test writes
public class UpdateServerTests : UpdaterTest
{
    readonly HttpListener server;

    public UpdateServerTests()
    {
        Write("server/SampleApp/files/app.dll", "v2");
        Write("server/SampleApp/files/index.html", "hello");
        Write("server/SampleApp/files/sub/new.txt", "new");
        Write("server/SampleApp/files/web.config", "server");
        Write("server/SampleApp/removed/old.txt", "old");
        Write("server/SampleApp/removed/web.config", "server");
        Write("publish/app.dll", "v1");
        Write("publish/index.html", "hello");
        Write("publish/old.txt", "old");
        Write("publish/web.config", "client");
        // The "/updates/" path becomes the listener prefix, so request URLs end in the route name
        // the server switches on.
        string address = $"http://localhost:{FreePort()}/updates/";
        server = UpdateServer.Program.Start(address, "server");
        // Rewrites appsettings.json with this address, replacing the unreachable one the base
        // constructor wrote.
        LoadSettings(address);
    }

    public override void Dispose()
    {
        // The listener stops taking requests before its root folder is deleted.
        server.Close();
        base.Dispose();
    }

    static string[] Entries(Stream zipStream)
    {
        using var zip = new ZipArchive(zipStream);
        // Entries are turned into sorted "name=contents" strings, so two zips compare equal
        // whatever their entry order.
        return zip.Entries.Select(e => e.FullName + "=" + new StreamReader(e.Open()).ReadToEnd()).OrderBy(e => e).ToArray();
    }

    [Fact]
    public async Task ServerListsTheReleaseAndTheRemovedFilesAsTheClientNamesThem()
    {
        var available = await Manager.GetAllAvailableFilesAsync();
        var removed = await Manager.GetAllRemovedFilesAsync();

        string separator = Path.DirectorySeparatorChar.ToString();
        // Paths come in the client's form, a leading backslash with the platform separator inside.
        Assert.Equal(["\\app.dll", "\\index.html", "\\sub" + separator + "new.txt", "\\web.config"], available.Select(f => f.RelativePath).OrderBy(p => p));
        Assert.Equal(["\\old.txt", "\\web.config"], removed.Select(f => f.RelativePath).OrderBy(p => p));
        var clientIndex = Manager.GetFileMetadata().Single(f => f.RelativePath == "\\index.html");
        // The unchanged index.html has the same path and hash on both sides, which MainForm's
        // changed-file filter relies on.
        Assert.Contains(available, f => f.RelativePath == clientIndex.RelativePath && f.Hash == clientIndex.Hash && f.Size == 5);
    }

    [Fact]
    public async Task AnUnknownAppOrAnUnreachableServerGivesEmptyLists()
    {
        // No server folder exists for OtherApp, so the server answers 404 and the client gives an
        // empty list.
        Program.TargetAppName = "OtherApp";
        Assert.Empty(await Manager.GetAllAvailableFilesAsync());

        // Nothing listens on a fresh free port, so the request fails and the client again gives an
        // empty list.
        LoadSettings($"http://localhost:{FreePort()}/");
        Assert.Empty(await Manager.GetAllRemovedFilesAsync());
    }

    [Fact]
    public async Task DownloadsTheAskedForFilesAsOneZip()
    {
        // Only app.dll and sub/new.txt are asked for, by hash.
        var hashes = new HashSet<string>((await Manager.GetAllAvailableFilesAsync())
            .Where(f => f.RelativePath.EndsWith(".dll") || f.RelativePath.EndsWith("new.txt")).Select(f => f.Hash));
        var progress = new Reports<(int percent, string detail)>();

        await Manager.DownloadFilesWithProgressAsync(hashes, progress);

        Assert.Equal(100, progress.Last().percent);
        var expected = Entries(File.OpenRead("update_temp.zip"));
        // Entry names are relative to files/ and use '/' separators.
        Assert.Equal(["app.dll=v2", "sub/new.txt=new"], expected);
        // DownloadFilesAsync answers a stream holding the same entries as the file that
        // DownloadFilesWithProgressAsync saved.
        Assert.Equal(expected, Entries(await Manager.DownloadFilesAsync(hashes)));
    }

    [Fact]
    public async Task DeleteRemovesTheFilesTheServerListsButKeepsExcludedOnes()
    {
        // The method is handed a ProgressBar, a control, so it runs on the window thread that made
        // the bar.
        await OnWindowThread(async () =>
        {
            using var progressBar = new ProgressBar();
            await Manager.DeleteRemovableFileFromClient(Manager.GetFileMetadata(), new Reports<string>(), progressBar, new Reports<int>());
        });

        // old.txt is deleted, but web.config stays although the server lists it as removed,
        // because it is excluded.
        Assert.Equal(["app.dll", "index.html", "web.config"], Directory.GetFiles("publish").Select(Path.GetFileName).OrderBy(f => f));
    }

    // Runs the window's update and answers the label it ends on
    static async Task<string> UpdateThroughMainForm()
    {
        // Read from the form inside the window-thread work, before the form is disposed.
        string label = null;
        await OnWindowThread(async () =>
        {
            using var form = new MainForm();
            await form.RunUpdateAsync();
            label = form.subTitleLbl.Text;
        });
        return label;
    }

    [Fact]
    public async Task MainFormUpdatesThePublishFolder()
    {
        // The pool starts as running, so MainForm must stop it and then start it again.
        File.WriteAllText("apppools.txt", "SampleApp Started\n");

        Assert.Equal("Update complete", await UpdateThroughMainForm());
        // Cutting "publish/" off assumes '/' separators, as on Linux.
        string[] published = Directory.GetFiles("publish", "*", SearchOption.AllDirectories)
            .Select(path => path.Substring("publish/".Length) + "=" + File.ReadAllText(path)).OrderBy(f => f).ToArray();
        Assert.Equal(["app.dll=v2", "index.html=hello", "sub/new.txt=new", "web.config=client"], published);
        Assert.Equal("SampleApp Started", File.ReadAllText("apppools.txt").Trim());
    }

    [Fact]
    public async Task MainFormShowsAnErrorInItsLabel()
    {
        // Without a publish folder the run throws, and MainForm's catch puts the message after
        // "Error | ".
        Directory.Delete("publish", true);

        Assert.StartsWith("Error | ", await UpdateThroughMainForm());
    }
}
