/*
 * Picks a provider for a routing request and returns a routing decision, synchronously.
 */
using SytaRio.Core.Models;

namespace SytaRio.Core.Interfaces;

public interface IAiRoutingService
{
    AiRoutingDecision SelectProvider(AiRoutingRequest request);
}
