/*
 * Shows a small window that, once shown, brings the publish folder up to the server's current
 * release. RunUpdateAsync compares local metadata with the server's list, downloads the changed
 * files as one zip, stops the target app pool if it is running and kills the target's processes,
 * then applies the zip and deletes the files the server lists as removed. Label and progress bar
 * updates go through ControlProgress wrappers, which run them on the window's thread. Any
 * exception ends the run with an "Error | " message in the label.
 */
using BrareRia.Client.Updater.Core.Utilities;

namespace BrareRia.Client.Updater;

class MainForm : Form
{
    internal readonly Label subTitleLbl = new() { Dock = DockStyle.Fill, Text = "Checking for updates..." };
    internal readonly ProgressBar progressBar = new() { Dock = DockStyle.Bottom };

    public MainForm()
    {
        Text = "Updater";
        ClientSize = new Size(480, 90);
        Controls.Add(subTitleLbl);
        Controls.Add(progressBar);
        Shown += async (sender, e) => await RunUpdateAsync();
    }

    internal async Task RunUpdateAsync()
    {
        var updateManager = new UpdateManager();
        IProgress<string> label = new ControlProgress<string>(this, text => subTitleLbl.Text = text);
        // Clamped because ProgressBar.Value throws when set above Maximum.
        IProgress<int> count = new ControlProgress<int>(this, done => progressBar.Value = Math.Min(done, progressBar.Maximum));
        try
        {
            var clientFiles = updateManager.GetFileMetadata();
            var serverFiles = await updateManager.GetAllAvailableFilesAsync();
            // A server file counts as changed unless some local file has the same path and hash; a
            // local app.dll holding v1 against the server's v2 differs by hash and is fetched,
            // while an identical index.html is not.
            var changedFiles = serverFiles.Where(s => !clientFiles.Any(c => c.RelativePath == s.RelativePath && c.Hash == s.Hash)).ToList();
            if (changedFiles.Count > 0)
            {
                // During the download the bar shows a percentage, so it is scaled to 100.
                progressBar.Maximum = 100;
                // Files are requested by hash, so identical contents at two paths are asked for
                // once.
                await updateManager.DownloadFilesWithProgressAsync(new HashSet<string>(changedFiles.Select(f => f.Hash)),
                    new ControlProgress<(int percent, string detail)>(this, p => { count.Report(p.percent); label.Report(p.detail); }));
            }

            bool restartAppPool = false;
            // restartAppPool records that the pool was stopped here, so a pool that was already
            // stopped is not started at the end.
            if (updateManager.AppPoolExists(Program.TargetAppName) && !updateManager.IsAppPoolStopped(Program.TargetAppName))
            {
                updateManager.StopAppPool(Program.TargetAppName);
                restartAppPool = true;
            }
            // A non-null result is an error text, and the run stops before any file is touched.
            string killError = updateManager.KillProcessesByName(Program.TargetAppName);
            if (killError != null)
            {
                label.Report(killError);
                return;
            }

            progressBar.Value = 0;
            // From here the bar counts changed files rather than a percentage.
            progressBar.Maximum = changedFiles.Count;
            await updateManager.ReplaceServerFileToClient(label, count);
            await updateManager.DeleteRemovableFileFromClient(clientFiles, label, progressBar, count);
            if (restartAppPool)
                updateManager.StartAppPool(Program.TargetAppName);
            label.Report("Update complete");
        }
        catch (Exception ex)
        {
            label.Report("Error | " + ex.Message);
        }
    }

    // Reports on the control's thread, in order, so a late report never overwrites a newer text
    class ControlProgress<T>(Control control, Action<T> show) : IProgress<T>
    {
        public void Report(T value)
        {
            // Invoke waits until the control's thread has run show, so a worker thread does not go
            // on before its report is shown.
            if (control.InvokeRequired)
                control.Invoke(show, value);
            else
                show(value);
        }
    }
}
