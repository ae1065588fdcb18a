namespace SytaRio.Services.Engine;

/// <summary>Tells whether the exact process behind an engine session still runs.</summary>
internal interface IEngineProcessProbe
{
    EngineProcessStatus GetStatus(EngineProcessIdentity process);
}
