/*
 * Gathers all output into a single ZIP archive, created fresh either at a given file or under a
 * dated name in a directory. The constructor writes an uncompressed _filetype marker entry first.
 * Modules then add entries through CreateContent or CreateMetadata, and Dispose closes the archive
 * so its central directory gets written.
 */
namespace ClientInformationTool.Output;

using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

internal class ZIPDestination : IDestination, IDisposable
{
    private readonly FileInfo file;
    private readonly ZipArchive archive;
    private bool disposed = false;

    public ZIPDestination(FileInfo file)
    {
        this.file = file;
        // FileMode.Create overwrites an existing file, and other processes may read the file while
        // it is being written.
        this.archive = new ZipArchive(this.file.Open(FileMode.Create, FileAccess.ReadWrite, FileShare.Read), ZipArchiveMode.Create);
        this.AddMarkerFile();
    }

    public ZIPDestination(DirectoryInfo directory)
        : this(ZIPDestination.BuildOutputFile(directory))
    {

    }

    ~ZIPDestination()
    {
        this.Dispose(false);
    }

    public string Path => this.file.FullName;

    public IDestinationMetadata CreateMetadata(string path)
    {
        var content = this.CreateContent(path);
        return new MetadataWriter(content);
    }

    /// <summary>
    /// In Create mode the archive writes entries one after another, so each returned stream must be
    /// closed before the next entry is created.
    /// </summary>
    public Stream CreateContent(string path)
    {
        var entry = this.archive.CreateEntry(path, CompressionLevel.Optimal);
        return entry.Open();
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (!this.disposed)
            {
                this.archive.Dispose();
                this.disposed = true;
            }
        }
    }

    private void AddMarkerFile()
    {
        using var stream = this.archive.CreateEntry("_filetype", CompressionLevel.NoCompression).Open();
        using var writer = new StreamWriter(stream, Encoding.UTF8);

        var version = Assembly.GetEntryAssembly()!.GetName().Version!;
        // The brackets are literal text around the build and revision numbers.
        writer.Write($"Client Information Tool Logfile Version {version.Major}.{version.Minor}[.{version.Build}.{version.Revision}]");
    }

    private static FileInfo BuildOutputFile(DirectoryInfo target)
    {
        var result = new FileInfo(System.IO.Path.Combine(target.FullName, $"ClientInformation ({DateTime.Now:yyyy-MM-dd}).zip"));
        // If the dated name is taken, suffixes -0 through -99 are tried in turn. After 100
        // attempts the last candidate is used even if it exists, and FileMode.Create then
        // overwrites it.
        for (int attempt = 0; result.Exists && attempt < 100; attempt++)
        {
            result = new FileInfo(System.IO.Path.Combine(target.FullName, $"ClientInformation ({DateTime.Now:yyyy-MM-dd})-{attempt}.zip"));
        }

        return result;
    }
}
