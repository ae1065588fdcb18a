/*
 * Defines immutable records for per-face decisions, a plan combining them with region flags and a
 * restoration strength, and a summary of the outcome.
 */
using System.Collections.Generic;
namespace SytaRio.Services.VisualIntelligence;
public sealed record FaceDecision(int X,int Y,int Width,int Height,bool Process,double Strength,string Reason);
public sealed record SpecialRegionPlan(IReadOnlyList<FaceDecision> Faces,bool TextProtection,bool LineArtPreservation,bool AnimalPolicy,double FaceRestorationStrength);
/// <summary>
/// Alongside the plan's flags and strength, the summary adds face counts, skip reasons, and
/// consistency scores from before and after.
/// </summary>
public sealed record SpecialRegionSummary(int FacesFound,int FacesProcessed,IReadOnlyList<string> SkipReasons,bool TextProtection,bool LineArtPreservation,bool AnimalPolicy,double FaceRestorationStrength,double ConsistencyBefore,double ConsistencyAfter);
