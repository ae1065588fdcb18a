namespace SytaRio.Services.Engine;

/// <summary>
/// What the process probe can say about a session's process. Only Dead lets the registry reap a
/// session; Unknown (the process could not be inspected) keeps it.
/// </summary>
public enum EngineProcessStatus
{
    Alive,
    Dead,
    Unknown,
}
