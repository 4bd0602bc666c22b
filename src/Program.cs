/*
 * Reads appsettings.json beside the executable into static fields, which the rest of the updater
 * reads, then runs the update window. LoadSettings must run before MainForm starts an update.
 */
using Newtonsoft.Json.Linq;

namespace BrareRia.Client.Updater;

static class Program
{
    public static string UpdateServerAddress;
    public static string TargetAppName;
    public static string PublishFolderPath;
    public static List<string> ExcludedFiles;

    [STAThread]
    static void Main()
    {
        LoadSettings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json"));
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }

    internal static void LoadSettings(string path)
    {
        var settings = JObject.Parse(File.ReadAllText(path));
        // A missing key gives a null string here rather than an error.
        UpdateServerAddress = (string)settings["UpdateServerAddress"];
        TargetAppName = (string)settings["TargetAppName"];
        // MakeRelativePath and the excluded-file checks need the folder to end with a separator
        PublishFolderPath = Path.GetFullPath((string)settings["PublishFolderPath"]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // A missing ExcludedFiles key makes the indexer give null, so this line throws.
        ExcludedFiles = settings["ExcludedFiles"].ToObject<List<string>>();
    }
}
