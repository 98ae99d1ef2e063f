using System.Globalization;

namespace GarvaRio.Core.Voice;

/// <summary>
/// The three languages the voice agent speaks (<see cref="VoiceStrings"/>), as the BCP 47 codes the
/// settings store (<c>en-IN</c>, <c>hi-IN</c>, <c>mr-IN</c>, or <c>auto</c>).
/// </summary>
public static class VoiceLanguage
{
    public const string English = "en-IN";
    public const string Hindi = "hi-IN";
    public const string Marathi = "mr-IN";

    /// <summary>
    /// The language to reply in for a stored preference. "auto" (or anything unrecognised) follows
    /// the interface language, and English when that is none of the three.
    /// </summary>
    public static string Resolve(string? preference) =>
        Normalize(preference) ?? Normalize(CultureInfo.CurrentUICulture.Name) ?? English;

    /// <summary>
    /// Maps a language code to one of the three supported codes by its primary subtag, so "hi",
    /// "hi-IN" and "HI_in" all give <see cref="Hindi"/>. The recognizer may also name the language
    /// in English ("hindi"). Null for a blank, "auto" or unsupported code.
    /// </summary>
    public static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        var primary = code.Trim().Split('-', '_')[0].ToLowerInvariant();
        return primary switch
        {
            "en" or "english" => English,
            "hi" or "hindi" => Hindi,
            "mr" or "marathi" => Marathi,
            _ => null,
        };
    }

    /// <summary>The culture for a language code; a supported code is normalised first.</summary>
    public static CultureInfo Culture(string code) =>
        CultureInfo.GetCultureInfo(Normalize(code) ?? code);
}
