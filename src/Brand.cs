/*
 * Compile-time constants for version text, build number, the Ground string and the WebView2
 * version.
 */
namespace CastleBattle;

internal static class Brand
{
    public const string Version = "1.0.3.0";
    public const int Build = 3;
    public const string Ground = "#071a4d";
    public const string WebView2 = "1.0.4129.50";
}
