namespace SytaRio.Services.Trial;

/// <summary>
/// Keeps the sealed trial record in a file. It is the one slot every platform has, beside the
/// platform's secret store.
/// </summary>
public sealed class FileTrialSlot(string path) : ITrialSlot
{
    public string Name => "file";

    public byte[]? TryRead()
    {
        try
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void TryWrite(byte[] payload)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(temporary, payload);
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Best effort, like every slot: the other slots still hold the record.
        }
        finally
        {
            try { File.Delete(temporary); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
