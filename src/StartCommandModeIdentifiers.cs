/*
 * Holds the two mode tokens, AUTO and MANUAL, as compile-time string constants.
 */
namespace MercuryRtApiSdk
{
  public static class StartCommandModeIdentifiers
  {
    public const string AutoMode = "AUTO";
    public const string ManualMode = "MANUAL";
  }
}
