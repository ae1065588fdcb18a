/*
 * Immutable value pairing a focus classification with its confidence and reason key.
 */
namespace SytaRio.Services.VisualIntelligence;
using SytaRio.Core.Models;

internal readonly record struct FocusQualityEvaluation(
    FocusQualityClassification Classification,
    float Confidence,
    string ReasonKey);
