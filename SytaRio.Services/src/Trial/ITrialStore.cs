/*
 * Saves and loads the trial record.
 */
namespace SytaRio.Services.Trial;

public interface ITrialStore
{
   void Write(TrialRecord record);
   TrialRecord Read();
}
