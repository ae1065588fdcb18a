/*
 * An immutable progress report holding a status message, a completed count and an optional total.
 * The constructor leaves Total null unless one is given.
 */
namespace SytaRio.App.Avalonia.Views;

internal readonly record struct OperationProgressUpdate
{
    private readonly string _status;
    private readonly int _completed;
    private readonly int? _total;

    public OperationProgressUpdate(string Status, int Completed, int? Total = null)
    {
        _status = Status;
        _completed = Completed;
        _total = Total;
    }

    public string Status { get => _status; init => _status = value; }

    public int Completed { get => _completed; init => _completed = value; }

    public int? Total { get => _total; init => _total = value; }

    /// <summary>
    /// Lets callers unpack an update directly, as in var (status, done, total) = update.
    /// </summary>
    public void Deconstruct(out string Status, out int Completed, out int? Total)
    {
        Status = this.Status;
        Completed = this.Completed;
        Total = this.Total;
    }
}
