/*
 * Routing policies; LocalPreferredAllowCloudFallback is zero, so it is the default value.
 */
namespace SytaRio.Core.Models;

public enum AiModelRoutingPolicy
{
    LocalPreferredAllowCloudFallback,
    Primary,
    PreferStrongerReviewModel,
}
