/*
 * Progress snapshot: phase, completed out of total, optional current file.
 */
namespace SytaRio.Core.Models;

public sealed record TimelapseProgress(
    TimelapsePhase Phase,
    int Completed,
    int Total,
    string? CurrentFile);
