/*
 * Updates a deployed application folder from an update server. It fetches the server's lists of
 * available and removed files, downloads a ZIP of the files requested by hash, extracts it into
 * Program.PublishFolderPath, and deletes local files the server marks as removed.
 * DownloadFilesWithProgressAsync writes update_temp.zip in the current directory, and
 * ReplaceServerFileToClient later reads and deletes that same file, so the download must finish
 * before extraction starts. Extraction and deletion both skip paths in Program.ExcludedFiles when
 * those files already exist. Other helpers stop, start and query IIS application pools, kill
 * processes by name, and describe local files with SHA-256 hashes.
 */
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Management;


namespace BrareRia.Client.Updater.Core.Utilities;

class UpdateManager
{
    /// <summary>
    /// Streams the ZIP body straight to disk in chunks, so the whole download is never held in
    /// memory, and reports progress after every chunk.
    /// </summary>
    public async Task DownloadFilesWithProgressAsync(HashSet<string> fileHashes, IProgress<(int percent, string detail)> progress)
    {
        using HttpClient client = new HttpClient
        {
            BaseAddress = new Uri(Program.UpdateServerAddress),
            Timeout = TimeSpan.FromMinutes(30)
        };

        // Each HTTP method builds its own HttpClient with these same two headers, so a header
        // change must be repeated in every method.
        client.DefaultRequestHeaders.Add("X-AkkaVersion", "YOUR_API_KEY");
        client.DefaultRequestHeaders.Add("X-AppName", Program.TargetAppName);

        // The hash set is sent as a JSON array of strings in the POST body.
        string json = JsonConvert.SerializeObject(fileHashes);
        var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

        // درخواست با HttpCompletionOption.ResponseHeadersRead برای دریافت سریع هدرها و شروع جریان داده
        var request = new HttpRequestMessage(HttpMethod.Post, "DownloadFiles") { Content = content };
        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // A non-success status throws here, before any temp file is touched, so an older
        // update_temp.zip survives a failed request.
        response.EnsureSuccessStatusCode();

        long? totalBytes = response.Content.Headers.ContentLength; // اندازه کل فایل از هدر

        // This is the same path ReplaceServerFileToClient reads, which is how the downloaded
        // archive is handed over.
        string savePath = Path.Combine(Environment.CurrentDirectory, "update_temp.zip");
        if (File.Exists(savePath))
            File.Delete(savePath);

        using Stream stream = await response.Content.ReadAsStreamAsync();
        using FileStream fileStream = File.Create(savePath);

        byte[] buffer = new byte[81920]; // بافر 80 کیلوبایت
        long totalRead = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, read);
            totalRead += read;

            if (totalBytes.HasValue)
            {
                // The multiplication runs in long, so large files do not overflow. For example,
                // 512000 bytes read of 1024000 gives 51200000 / 1024000 = 50 percent.
                int percent = (int)((totalRead * 100) / totalBytes.Value);
                string detail = $"Downloading {totalRead / 1024} KB of {totalBytes.Value / 1024} KB";
                progress?.Report((percent, detail));
            }
            else
            {
                // اگر Content-Length موجود نباشد، فقط مقدار دانلود شده را نمایش بده
                string detail = $"Downloading {totalRead / 1024} KB...";
                // Percent stays 0 when the length is unknown, so a bar bound to it does not move;
                // only the detail text changes.
                progress?.Report((0, detail));
            }
        }
    }

    /// <summary>
    /// PostAsync without a completion option reads the whole body before it returns, so the
    /// returned stream is already filled. The caller owns that stream and must dispose it.
    /// </summary>
    public async Task<Stream> DownloadFilesAsync(HashSet<string> fileHashes)
    {
        using HttpClient client = new HttpClient();
        client.BaseAddress = new Uri(Program.UpdateServerAddress);
        client.DefaultRequestHeaders.Add("X-AkkaVersion", "YOUR_API_KEY");
        client.DefaultRequestHeaders.Add("X-AppName", Program.TargetAppName);
        client.Timeout = TimeSpan.FromMinutes(30);

        string json = JsonConvert.SerializeObject(fileHashes);
        var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        var response = await client.PostAsync("DownloadFiles", content);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStreamAsync();
    }

    /// <summary>
    /// Progress reports a running count of written files, not a percentage. If update_temp.zip is
    /// missing, the method returns without reporting anything.
    /// </summary>
    public async Task ReplaceServerFileToClient(IProgress<string> subTitleLbl, IProgress<int> progress)
    {
        int downloadedFiles = 0;
        string savePath = Path.Combine(Environment.CurrentDirectory, "update_temp.zip");
        if (File.Exists(savePath))
        {
            // ReadAllBytes closes the file at once, so nothing holds it open when it is deleted at
            // the end.
            MemoryStream stream = new MemoryStream(File.ReadAllBytes(savePath));
            // Extract ZIP file
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // ZIP names use forward slashes; they are turned into backslashes before being
                    // combined with the publish folder.
                    string filePath = Path.Combine(Program.PublishFolderPath, entry.FullName.Replace("/", @"\"));
                    // Entries whose full path resolves outside the publish folder, for example
                    // through "..", are reported and not written.
                    if (!IsInsideFolder(Program.PublishFolderPath, filePath))
                    {
                        subTitleLbl.Report("Skipping " + entry.FullName);
                        continue;
                    }
                    // The key is formed by stripping the publish folder prefix. For example, with
                    // C:\site\ and entry bin/a.dll, filePath is C:\site\bin\a.dll and the key is
                    // /bin\a.dll.
                    string willCheckPath = "/" + filePath.Replace(Program.PublishFolderPath, "");
                    // An excluded file is kept only when it already exists; if it is missing, it
                    // is still extracted.
                    if (Program.ExcludedFiles.Contains(willCheckPath) && File.Exists(filePath))
                    {
                        subTitleLbl.Report("Skipping " + entry.FullName);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(entry.Name)) // a folder entry: make the folder, no file
                        {
                            Directory.CreateDirectory(filePath);
                            continue;
                        }
                        // Creates any parent folders the archive did not list as separate folder
                        // entries, because File.Create fails when its folder is missing.
                        if (!string.IsNullOrWhiteSpace(Path.GetDirectoryName(filePath)))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        }
                        using (Stream entryStream = entry.Open())
                        using (FileStream fileStream = File.Create(filePath))
                        {
                            try
                            {
                                subTitleLbl.Report(filePath ?? "");
                                await entryStream.CopyToAsync(fileStream); // 🔥 حل فشردگی
                            }
                            catch (Exception ex)
                            {
                                subTitleLbl.Report("Error | " + entry.FullName + " | " + ex.Message);
                                // Blocks for two seconds so the error text stays on the label
                                // before the exception leaves the method.
                                System.Threading.Thread.Sleep(2000);
                                throw;
                            }
                        }
                        // The count covers only files actually written; skipped entries and folder
                        // entries are not counted.
                        downloadedFiles++;
                        progress.Report(downloadedFiles);
                    }
                }
            }
            // Reached only when every entry succeeds. A rethrown error skips this line, so the
            // archive stays on disk.
            File.Delete(savePath);
        }
    }

    /// <summary>
    /// Deletes local files whose RelativePath exactly matches a path in the server's removed list.
    /// </summary>
    public async Task DeleteRemovableFileFromClient(List<FileMetadata> ClientFiles, IProgress<string> subLbl, System.Windows.Forms.ProgressBar progressBar, IProgress<int> progress)
    {
        // If the removed-files request fails, an empty list comes back and the join yields
        // nothing, so nothing is deleted.
        List<FileMetadata> serverFiles = await GetAllRemovedFilesAsync();
        int Index = 0;
        var query = from c in ClientFiles
                    join r in serverFiles on c.RelativePath equals r.RelativePath
                    select new { clientFile = c, serverFile = r };

        // WinForms controls may only be touched on their own thread, so the bar is reset through
        // Invoke when called from another thread.
        if (progressBar.InvokeRequired)
        {
            progressBar.Invoke(new Action(() =>
            {
                progressBar.Value = 0;
                // The query is deferred, so Count runs the join once here and the foreach runs it
                // again. The extra 1 leaves the bar short of full after the last item.
                progressBar.Maximum = query.Count() + 1;
            }));
        }
        else
        {
            progressBar.Value = 0;
            progressBar.Maximum = query.Count() + 1;
        }
        foreach (var item in query)
        {
            // Stored paths begin with a backslash. Trimming it keeps Path.Combine from treating
            // the path as rooted and discarding the publish folder.
            string filePath = Path.Combine(Program.PublishFolderPath, item.clientFile.RelativePath.TrimStart('\\'));
            if (File.Exists(filePath))
            {
                try
                {
                    string willCheckPath = "/" + filePath.Replace(Program.PublishFolderPath, "");
                    if (Program.ExcludedFiles.Contains(willCheckPath) && File.Exists(filePath))
                    {
                        subLbl.Report("Skipping " + item.clientFile.RelativePath);
                    }
                    else
                    {
                        subLbl.Report(filePath ?? "");
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                    subLbl.Report("Error: " + filePath + " " + ex.Message);
                    System.Threading.Thread.Sleep(2000);
                    throw;
                }
            }
            // The index advances even for files already gone, so the reported value tracks matched
            // entries, not deletions.
            Index++;
            progress.Report(Index);
        }
    }

    /// <summary>
    /// Returns at once if the pool is already stopped, and throws if it is missing or still not
    /// stopped after polling.
    /// </summary>
    public void StopAppPool(string appPoolName)
    {
        using ServerManager serverManager = new ServerManager();
        var appPool = serverManager.ApplicationPools[appPoolName];
        if (appPool == null)
            throw new InvalidOperationException($"AppPool '{appPoolName}' not found.");

        if (appPool.State == Microsoft.Web.Administration.ObjectState.Stopped)
            return; // قبلاً متوقف است

        appPool.Stop();

        int retry = 10;
        // The post-decrement allows at most 10 half-second waits, about 5 seconds in total, and
        // re-reads the pool entry each round.
        while (appPool.State != Microsoft.Web.Administration.ObjectState.Stopped && retry-- > 0)
        {
            System.Threading.Thread.Sleep(500);
            appPool = serverManager.ApplicationPools[appPoolName];
        }

        if (appPool.State != Microsoft.Web.Administration.ObjectState.Stopped)
            throw new Exception($"AppPool '{appPoolName}' could not be stopped.");
    }

    public void StartAppPool(string appPoolName)
    {
        using ServerManager serverManager = new ServerManager();
        var appPool = serverManager.ApplicationPools[appPoolName];
        if (appPool == null)
            throw new InvalidOperationException($"AppPool '{appPoolName}' not found.");
        appPool.Start();
    }

    public bool IsAppPoolStopped(string appPoolName)
    {
        using ServerManager serverManager = new ServerManager();
        var appPool = serverManager.ApplicationPools[appPoolName];
        if (appPool == null)
            throw new InvalidOperationException($"AppPool '{appPoolName}' not found.");

        return appPool.State == Microsoft.Web.Administration.ObjectState.Stopped;
    }

    public bool AppPoolExists(string appPoolName)
    {
        using ServerManager serverManager = new ServerManager();
        return serverManager.ApplicationPools[appPoolName] != null;
    }

    /// <summary>
    /// Returns null when no process matches or when every match was killed. On the first failure it
    /// returns an error message and leaves any remaining processes running.
    /// </summary>
    public string KillProcessesByName(string processName)
    {
        var processes = System.Diagnostics.Process.GetProcessesByName(processName);

        if (processes.Length == 0)
        {
            Console.WriteLine($"هیچ پروسسی با نام '{processName}' یافت نشد.");
            return null;
        }

        foreach (var proc in processes)
        {
            // The owner is looked up before the kill, so it is still available for the error
            // message.
            string user = GetProcessUserName(proc.Id);
            try
            {
                Console.WriteLine($"🔎 تلاش برای بستن پروسس {proc.ProcessName} (PID={proc.Id}, User={user})...");
                proc.Kill();
                // Waits at most 5 seconds; a timeout does not throw, so the success message can
                // print for a process that has not exited yet.
                proc.WaitForExit(5000);
                Console.WriteLine($"✅ پروسس {proc.Id} با موفقیت بسته شد.");
            }
            catch (Exception ex)
            {
                return $"❌ خطا در بستن پروسس {proc.Id} (User={user}): {ex.Message}";
            }
        }
        return null;
    }
    static string GetProcessUserName(int processId)
    {
        try
        {
            string query = $"Select * From Win32_Process Where ProcessID = {processId}";
            using var searcher = new System.Management.ManagementObjectSearcher(query);
            using var collection = searcher.Get();

            foreach (ManagementObject proc in collection)
            {
                var argList = new object[2];
                int ret = Convert.ToInt32(proc.InvokeMethod("GetOwner", argList));
                if (ret == 0)
                    return $"{argList[1]}\\{argList[0]}";
            }
        }
        catch { return "Unknown"; }
        return "Unknown";
    }
    /// <summary>
    /// Any failure, including a timeout or bad status, is logged and turned into an empty list, so
    /// callers cannot tell an error from an empty server.
    /// </summary>
    public async Task<List<FileMetadata>> GetAllAvailableFilesAsync()
    {
        try
        {
            using HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(Program.UpdateServerAddress);
            client.DefaultRequestHeaders.Add("X-AkkaVersion", "YOUR_API_KEY");
            client.DefaultRequestHeaders.Add("X-AppName", Program.TargetAppName);
            client.Timeout = TimeSpan.FromMinutes(1); // زمان انتظار بیشتر

            var response = await client.GetAsync("GetAllAvailableFiles");
            response.EnsureSuccessStatusCode();

            string jsonResponse = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<FileMetadata>>(jsonResponse);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error fetching server files: " + ex.Message);
            return new List<FileMetadata>();
        }
    }
    public async Task<List<FileMetadata>> GetAllRemovedFilesAsync()
    {
        try
        {
            using HttpClient client = new HttpClient();
            client.Timeout = TimeSpan.FromMinutes(1);// زمان انتظار بیشتر
            client.BaseAddress = new Uri(Program.UpdateServerAddress);
            client.DefaultRequestHeaders.Add("X-AkkaVersion", "YOUR_API_KEY");
            client.DefaultRequestHeaders.Add("X-AppName", Program.TargetAppName);

            var response = await client.GetAsync("GetAllRemovedFiles");
            response.EnsureSuccessStatusCode();

            string jsonResponse = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<List<FileMetadata>>(jsonResponse);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error fetching server files: " + ex.Message);
            return new List<FileMetadata>();
        }
    }
    /// <summary>
    /// Appending the separator stops a sibling folder from matching by prefix: C:\site does not
    /// contain C:\site2\x.dll. The comparison ignores case, and an empty base means the current
    /// directory.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
        string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            root += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static string MakeRelativePath(string basePath, string fullPath)
    {
        Uri baseUri = new Uri(basePath);
        Uri fullUri = new Uri(fullPath);
        // Relative URIs escape characters such as spaces as %20, so the result is unescaped before
        // slashes become backslashes.
        return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString()).Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Describes every file under the publish folder, recursively, with a backslash-led relative
    /// path, its byte size and its hash. For example, C:\site\bin\a.dll with base C:\site\ gives
    /// \bin\a.dll.
    /// </summary>
    public List<FileMetadata> GetFileMetadata()
    {
        return Directory.EnumerateFiles(Program.PublishFolderPath, "*", SearchOption.AllDirectories)
            .Select(filePath => new { filePath, relativePath = MakeRelativePath(Program.PublishFolderPath, filePath) })
            .Select(f => new FileMetadata
            {
                RelativePath = "\\" + f.relativePath.Replace(Program.PublishFolderPath, ""),
                Size = new FileInfo(f.filePath).Length,
                Hash = ComputeHash(f.filePath)
            })
            .ToList();
    }

    /// <summary>
    /// Reads the file as a stream and returns its SHA-256 digest, 32 bytes, as a 44-character
    /// Base64 string.
    /// </summary>
    private static string ComputeHash(string filePath)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        using var stream = File.OpenRead(filePath);
        return Convert.ToBase64String(sha256.ComputeHash(stream));
    }
}
