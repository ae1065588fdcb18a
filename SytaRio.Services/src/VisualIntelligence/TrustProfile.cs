/*
 * Immutable record of weights, trust bounds and resampler choice; NeuralFloor is 0.0 when omitted.
 */
namespace SytaRio.Services.VisualIntelligence;

public sealed record TrustProfile(
    double GlobalStrength,
    double DefocusWeight,
    double MotionWeight,
    double NoiseWeight,
    double JpegWeight,
    double FlatWeight,
    double EdgeBoost,
    double MinTrust,
    double MaxTrust,
    bool UseClassical,
    ClassicalResampler Resampler,
    double NeuralFloor = 0.0
);
