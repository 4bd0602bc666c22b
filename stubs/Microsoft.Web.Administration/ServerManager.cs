// Stand-in for IIS, which these machines lack: app pools and their states live in apppools.txt
// in the current directory, one "Name State" line a pool; no file means no pools.
namespace Microsoft.Web.Administration;

public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

public sealed class ServerManager : IDisposable
{
    public ApplicationPoolCollection ApplicationPools { get; } = new();

    public void Dispose() { }
}

public sealed class ApplicationPoolCollection
{
    internal const string FileName = "apppools.txt";

    public ApplicationPool this[string name] =>
        (File.Exists(FileName) ? File.ReadAllLines(FileName) : [])
            .Select(line => line.Split(' '))
            .Where(parts => parts[0] == name)
            .Select(parts => new ApplicationPool(name, (ObjectState)Enum.Parse(typeof(ObjectState), parts[1])))
            .FirstOrDefault();
}

public sealed class ApplicationPool(string name, ObjectState state)
{
    public ObjectState State { get; private set; } = state;

    public void Start() => Save(ObjectState.Started);

    public void Stop() => Save(ObjectState.Stopped);

    void Save(ObjectState newState)
    {
        State = newState;
        var lines = File.ReadAllLines(ApplicationPoolCollection.FileName)
            .Select(line => line.Split(' ')[0] == name ? name + " " + newState : line);
        File.WriteAllLines(ApplicationPoolCollection.FileName, lines.ToArray());
    }
}
