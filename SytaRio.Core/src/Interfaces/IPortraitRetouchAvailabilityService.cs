/*
 * Exposes synchronously whether portrait retouch is available, plus the package state.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IPortraitRetouchAvailabilityService
{
    bool PortraitRetouchAvailable { get; }

    ImageAnalysisPackageState CurrentState { get; }
}
