/*
 * Keeps the canvas pixels in a memory-mapped temporary file rather than on the managed heap. The
 * constructor creates the file, maps LengthBytes of it read-write and pins a raw pointer into the
 * view as BasePointer, which the base class reads and writes through. If any step fails, it
 * disposes what was built, deletes the partial file and rethrows. Dispose releases the pointer
 * before disposing the view and the mapping. The mapping owns the stream opened with
 * DeleteOnClose, so closing it removes the file.
 */
using System.Buffers;
using System.IO;
using System.IO.MemoryMappedFiles;
using SytaRio.Services.Imaging.PixelFormats;

namespace SytaRio.Services.VisualIntelligence;

/// <summary>
/// Disk-backed output canvas: the RGB pixels live in a memory-mapped
/// temporary file instead of on the managed heap.
/// </summary>
internal sealed class DiskBackedUpscaleCanvas : PointerUpscaleCanvasBase
{
    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    private readonly string _tempPath;
    private bool _pointerAcquired;
    private bool _disposed;

    public unsafe DiskBackedUpscaleCanvas(int width, int height) : base(width, height)
    {
        _tempPath = Path.Combine(Path.GetTempPath(),
            TempLitterSweeper.NameFor("SytaRio-Upscale-canvas-", ".tmp"));

        FileStream? stream = null;
        try
        {
            // CreateNew fails if the generated name already exists, and FileShare.None blocks
            // other opens while the file is mapped.
            stream = new FileStream(_tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                                    bufferSize: 1, FileOptions.DeleteOnClose);
            _file = MemoryMappedFile.CreateFromFile(stream, null, LengthBytes,
                                                    MemoryMappedFileAccess.ReadWrite,
                                                    HandleInheritability.None, leaveOpen: false);
            _view = _file.CreateViewAccessor(0, LengthBytes, MemoryMappedFileAccess.ReadWrite);

            byte* ptr = null;
            _view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
            BasePointer = ptr;
            _pointerAcquired = true;
        }
        catch
        {
            _view?.Dispose();
            _file?.Dispose();
            stream?.Dispose();
            // best-effort cleanup of the partial file even on failure
            try { if (File.Exists(_tempPath)) File.Delete(_tempPath); } catch { }
            throw;
        }
    }

    internal string TempPath => _tempPath;

    public override unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_pointerAcquired)
        {
            // This must come before disposing the view, because the handle is not unmapped while
            // an acquired pointer still holds a reference to it.
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _pointerAcquired = false;
            BasePointer = null;
        }
        // DeleteOnClose removes the backing file when the stream disposes
        _view.Dispose();
        _file.Dispose();
    }
}
