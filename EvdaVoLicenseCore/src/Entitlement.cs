namespace EvdaVo.License.Core;

/// <summary>
/// Entitlement names carried in the verdict payload.
/// </summary>
public static class Entitlement
{
  /// <summary>
  /// These strings are wire values in the signed payload, so changing one changes what verifiers
  /// accept.
  /// </summary>
  public const string HydraTion = "hydration";
  public const string TriBase = "tribase";
}
