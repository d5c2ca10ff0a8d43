/*
 * Holds the fixed string codes a discovery result can carry: a recognized configured database,
 * fallback choices, unreachable or unrecognized targets, none found, or error.
 */
namespace QuameRo;

public static class DiscoveryStatus
{
    public const string ConfiguredRecognized = "configured_recognized";
    public const string FallbackSelected = "fallback_selected";
    public const string FallbackAmbiguous = "fallback_ambiguous";
    public const string ExplicitUnreachable = "explicit_unreachable";
    public const string ExplicitNotRecognized = "explicit_not_recognized";
    public const string NoRecognizedDatabase = "no_recognized_database";
    public const string Error = "discovery_error";
}
