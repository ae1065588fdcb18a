namespace SytaRio.Data;

/// <summary>The two kinds of heavy scan work that get separate slots: RAW decoding and everything else.</summary>
public enum HeavyWorkBucket
{
    NonRaw,
    Raw
}
