/*
 * The issuing half of LicenseKey. Keys are minted by the licence server alone; this build ships
 * only the client side, so Generate(RandomFill) refuses instead of making a key.
 */
namespace EvdaVo.License.Core;

public static partial class LicenseKey
{
  public static string Generate(RandomFill fill)
  {
    throw new NotSupportedException("Licence keys are issued by the licence server, not by this program.");
  }
}
