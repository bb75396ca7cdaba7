/*
 * Holds seven string constants naming error conditions. Because they are const, each value is
 * compiled into every assembly that uses it, so any change needs those callers rebuilt.
 */
namespace EvdaVo.License.Core;

/// <summary>
/// Error codes of the license service responses.
/// </summary>
public static class ErrorCodes
{
  public const string InvalidKey = "invalid_key";
  public const string DeviceLimit = "device_limit";
  public const string ReactivateRequired = "reactivate_required";
  public const string SubscriptionExpired = "subscription_expired";
  public const string SubscriptionRevoked = "subscription_revoked";
  public const string RateLimited = "rate_limited";
  public const string InvalidRequest = "invalid_request";
}
