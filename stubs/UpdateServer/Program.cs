// Stand-in for the update server, which these machines lack. X-AppName picks <root>/<AppName>/: its files/
// holds the current release and its removed/ the files taken out of it. GET GetAllAvailableFiles and
// GET GetAllRemovedFiles list them; POST DownloadFiles answers a zip of the release files whose hashes it is sent.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace UpdateServer;

public static class Program
{
    static void Main(string[] args)
    {
        Start(args[0], args[1]);
        Console.WriteLine($"Serving {Path.GetFullPath(args[1])} on {args[0]}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix, string root)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        root = Path.GetFullPath(root);
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                try
                {
                    byte[] body = Answer(context.Request, root);
                    context.Response.StatusCode = body == null ? 404 : 200;
                    body ??= [];
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        });
        return listener;
    }

    static byte[] Answer(HttpListenerRequest request, string root)
    {
        string appName = request.Headers["X-AppName"];
        string appFolder = Path.Combine(root, appName ?? "");
        if (string.IsNullOrEmpty(appName) || !Directory.Exists(appFolder))
            return null;
        switch (request.HttpMethod + " " + request.Url.Segments.Last())
        {
            case "GET GetAllAvailableFiles":
                return ListFiles(Path.Combine(appFolder, "files"));
            case "GET GetAllRemovedFiles":
                return ListFiles(Path.Combine(appFolder, "removed"));
            case "POST DownloadFiles":
                using (var reader = new StreamReader(request.InputStream))
                    return ZipFiles(Path.Combine(appFolder, "files"), JsonConvert.DeserializeObject<HashSet<string>>(reader.ReadToEnd()));
            default:
                return null;
        }
    }

    // Paths below the folder, with the platform's separator, as the client's GetFileMetadata forms them
    static IEnumerable<(string relativePath, string path)> FilesBelow(string folder) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(path => (path.Substring(folder.Length + 1), path))
            : [];

    static byte[] ListFiles(string folder) =>
        System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(FilesBelow(folder)
            .Select(file => new { RelativePath = "\\" + file.relativePath, Size = new FileInfo(file.path).Length, Hash = ComputeHash(file.path) })));

    static byte[] ZipFiles(string folder, HashSet<string> hashes)
    {
        var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var file in FilesBelow(folder).Where(file => hashes.Contains(ComputeHash(file.path))))
                using (var entry = zip.CreateEntry(file.relativePath.Replace(Path.DirectorySeparatorChar, '/')).Open())
                using (var stream = File.OpenRead(file.path))
                    stream.CopyTo(entry);
        return memory.ToArray();
    }

    static string ComputeHash(string path)
    {
        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToBase64String(sha256.ComputeHash(stream));
    }
}
