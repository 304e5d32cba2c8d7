/*
 * Lazily opens an export stream for the given suffix the first time Writer is read, and hands it
 * to a subclass-built writer of type T, which Dispose later releases.
 */
using System;

namespace Telvanex.Data;

public abstract class FileWriterWrapper<T> : IDisposable
    where T : class, IDisposable
{
    protected FileWriterWrapper(IExportStreamCreator streamCreator, string fileSuffix)
    {
        this.streamCreator = streamCreator;
        this.fileSuffix = fileSuffix;
    }

    private readonly IExportStreamCreator streamCreator;
    private System.IO.Stream stream;
    private T writer;
    private readonly string fileSuffix;

    public T Writer
    {
        get
        {
            if (writer == null)
            {
                this.stream = streamCreator.GetStream(this.fileSuffix);
                writer = GetWriter(this.stream);
                // Clearing the field leaves the writer as the only object Dispose releases; if
                // GetWriter throws, stream stays set so Dispose can still release it.
                stream = null;
            }

            return writer;
        }
    }

    protected abstract T GetWriter(System.IO.Stream stream);

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            stream?.Dispose();
            writer?.Dispose();
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
