namespace SytaRio.Services.Trial;

/// <summary>
/// One redundant home for the trial record.
/// </summary>
public interface ITrialSlot
{
   /// <summary>
   /// Name tells slots apart; neither TryWrite nor TryRead returns a success flag.
   /// </summary>
   string Name { get; }
   void TryWrite(byte[] payload);
   byte[] TryRead();
}
