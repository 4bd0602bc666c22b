using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using BrareRia.Client.Updater.Core.Utilities;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrareRia.Client.Updater.Tests;

// Each test runs in a folder of its own, holding the settings, the publish folder, apppools.txt and update_temp.zip
public abstract class UpdaterTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
    readonly string previousDirectory = Environment.CurrentDirectory;
    internal readonly UpdateManager Manager = new();

    protected UpdaterTest()
    {
        Directory.CreateDirectory(Path.Combine(Root, "publish"));
        Environment.CurrentDirectory = Root;
        LoadSettings($"http://localhost:{FreePort()}/");
    }

    protected static void LoadSettings(string serverAddress)
    {
        File.WriteAllText("appsettings.json", $$"""
            { "UpdateServerAddress": "{{serverAddress}}", "TargetAppName": "SampleApp",
              "PublishFolderPath": "publish", "ExcludedFiles": ["/web.config"] }
            """);
        Program.LoadSettings("appsettings.json");
    }

    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    protected string Write(string relativePath, string text)
    {
        string path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    public virtual void Dispose()
    {
        Environment.CurrentDirectory = previousDirectory;
        Directory.Delete(Root, true);
    }

    // One thread with a message loop for the whole run, as the window has one: Mono posts to the first
    // thread that made a WindowsFormsSynchronizationContext
    static readonly Lazy<TaskScheduler> WindowThread = new(() =>
    {
        var started = new TaskCompletionSource<TaskScheduler>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            started.SetResult(TaskScheduler.FromCurrentSynchronizationContext());
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return started.Task.Result;
    });

    // Runs the work on the window's thread, so that controls are reported to on the thread that made them
    protected static Task OnWindowThread(Func<Task> work) =>
        Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.None, WindowThread.Value).Unwrap();

    internal class Reports<T> : List<T>, IProgress<T>
    {
        public void Report(T value) => Add(value);
    }
}
