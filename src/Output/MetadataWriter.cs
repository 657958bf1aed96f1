/*
 * Adapts a Utf8JsonWriter over a caller-supplied stream to the IDestinationMetadata interface and
 * writes indented JSON. Every call is passed straight through, so the writer's own structure
 * validation applies: unbalanced or misplaced start and end calls throw. Dispose flushes the JSON
 * and then closes the stream, which this object owns from construction on.
 */
namespace ClientInformationTool.Output;

using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

public class MetadataWriter : IDestinationMetadata, IDisposable
{
    private static readonly JsonWriterOptions JSONFormat = new()
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly Stream stream;
    private readonly Utf8JsonWriter writer;
    private bool disposed = false;

    public MetadataWriter(Stream destination)
    {
        this.stream = destination;
        this.writer = new Utf8JsonWriter(this.stream, MetadataWriter.JSONFormat);
    }

    ~MetadataWriter()
    {
        this.Dispose(false);
    }

    public void WriteStartObject()
    {
        this.writer.WriteStartObject();
    }

    public void WriteStartObject(ReadOnlySpan<char> name)
    {
        this.writer.WriteStartObject(name);
    }

    public void WriteEndObject()
    {
        this.writer.WriteEndObject();
    }

    public void WriteStartArray(ReadOnlySpan<char> name)
    {
        this.writer.WriteStartArray(name);
    }

    public void WriteEndArray()
    {
        this.writer.WriteEndArray();
    }

    public void WriteValue(ReadOnlySpan<char> name, ReadOnlySpan<char> value)
    {
        this.writer.WriteString(name, value);
    }

    public void WriteValue(ReadOnlySpan<char> name, long value)
    {
        this.writer.WriteNumber(name, value);
    }

    public void WriteValue(ReadOnlySpan<char> name, bool value)
    {
        this.writer.WriteBoolean(name, value);
    }

    public void WriteArrayValue(ReadOnlySpan<char> value)
    {
        this.writer.WriteStringValue(value);
    }

    public void Dispose()
    {
        this.Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The writer is disposed before the stream is closed, so buffered JSON is flushed into the
    /// stream first. The disposed flag makes repeat calls do nothing, and the finalizer path
    /// releases nothing.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (!this.disposed)
            {
                this.writer.Dispose();
                this.stream.Close();
                this.disposed = true;
            }
        }
    }
}
