/*
 * Describes one file by its relative path, size in bytes and content hash.
 */
namespace BrareRia.Client.Updater;

class FileMetadata
{
    public string RelativePath { get; set; }
    public long Size { get; set; }
    public string Hash { get; set; }
}
