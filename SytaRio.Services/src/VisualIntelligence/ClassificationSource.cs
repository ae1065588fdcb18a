/*
 * Records what produced a classification, or NotAnalyzed when nothing did.
 */
namespace SytaRio.Services.VisualIntelligence;

public enum ClassificationSource { NotAnalyzed, Metadata, Heuristic, Model }
