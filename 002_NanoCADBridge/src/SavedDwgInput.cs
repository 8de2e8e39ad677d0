using System.Security.Cryptography;
using NanoCAD.Contracts;
using FileStreamBuf = Teigha.Runtime.FileStreamBuf;

namespace NanoCADBridge;

/// <summary>
/// The saved DWG behind a capture of the saved drawing. The file is copied into the bridge's
/// private input directory and rendered from that copy, so a save during the render cannot feed a
/// half-written file; the source's content hash is kept so the caller can confirm afterwards that
/// the saved drawing did not change. The copy is deleted on Dispose.
/// </summary>
internal sealed class SavedDwgInput : IDisposable
{
    SavedDwgInput(string sourcePath, string renderPath, string hash, long length)
    {
        SourcePath = sourcePath; RenderPath = renderPath; Sha256 = hash; Length = length;
    }

    /// <summary>Hex SHA-256 and byte length of the saved file the render was made from.</summary>
    internal string Sha256 { get; }
    internal long Length { get; }

    internal string SourcePath { get; }
    internal string RenderPath { get; }
    internal bool IsPrivateCopy => !string.Equals(RenderPath, SourcePath, StringComparison.OrdinalIgnoreCase);

    static string Hash(string path, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    internal static SavedDwgInput Acquire(string path, string secureDirectory, CancellationToken cancellation)
    {
        var source = Path.GetFullPath(path);
        if (!File.Exists(source)) throw new DomainException("SAVED_DRAWING_UNAVAILABLE", "The saved DWG of this drawing is not on disk. Use current_drawing to observe it.");
        var copy = Path.Combine(secureDirectory, Guid.NewGuid().ToString("N") + Path.GetExtension(source));
        try
        {
            var hash = Hash(source, cancellation);
            File.Copy(source, copy);
            // A save between hashing and copying would give a copy of another basis.
            if (Hash(copy, cancellation) != hash)
                throw new DomainException("CAPTURE_CONTEXT_CHANGED", "The saved drawing changed while it was being copied for rendering.", true);
            return new(source, copy, hash, new FileInfo(copy).Length);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            TryDelete(copy);
            throw new DomainException("SAVED_DRAWING_UNAVAILABLE", "The saved DWG could not be read for rendering.", true, new { reason = error.GetType().Name });
        }
        catch
        {
            TryDelete(copy);
            throw;
        }
    }

    /// <summary>The saved source must still hold the content the render was made from.</summary>
    internal void VerifySavedBasis(CancellationToken cancellation)
    {
        string now;
        try { now = Hash(SourcePath, cancellation); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { now = ""; }
        if (now != Sha256)
            throw new DomainException("CAPTURE_CONTEXT_CHANGED", "The saved drawing changed during rendering.", true);
    }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        if (IsPrivateCopy) TryDelete(RenderPath);
    }
}

/// <summary>
/// An open drawing stream handed to Database.ReadDwgFile by pointer, for a private copy that is
/// read in place of the saved file at SourcePath. The stream itself stays owned by the caller.
/// </summary>
internal sealed class SavedDrawingStream : IDisposable
{
    readonly FileStreamBuf _buffer;
    bool _disposed;

    internal SavedDrawingStream(FileStreamBuf buffer, string sourcePath)
    {
        _buffer = buffer;
        SourcePath = Path.GetFullPath(sourcePath);
    }

    internal string SourcePath { get; }
    internal IntPtr UnmanagedObject => _disposed ? throw new ObjectDisposedException(nameof(SavedDrawingStream)) : _buffer.UnmanagedObject;

    public void Dispose()
    {
        _disposed = true;
        GC.KeepAlive(_buffer);
    }
}
