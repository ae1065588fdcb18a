namespace SytaRio.Services.EngineRemote;

/// <summary>
/// Argument of an "rpc/events" poll. The poll carries no options: the engine answers with what is
/// queued for the calling session.
/// </summary>
internal sealed record EngineEvents;
