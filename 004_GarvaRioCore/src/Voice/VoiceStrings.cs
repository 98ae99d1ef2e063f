/*
 * Looks up the voice agent's phrases by key and language, then optionally fills in placeholders.
 * Get normalises the language through VoiceLanguage.Normalize and picks the Hindi or Marathi
 * column only when that entry is non-empty; anything else gets English. Format runs Get's text
 * through invariant-culture string.Format. The table is only read after type initialisation, so
 * calls need no particular order.
 */
using System.Globalization;

namespace GarvaRio.Core.Voice;

/// <summary>All the wording the voice agent speaks or shows, in our three languages. Numbers are
/// {0}, {1}… because word order differs by language. A missing translation falls back to English;
/// an unknown key is returned as it is.</summary>
public static class VoiceStrings
{
    /// <summary>
    /// The ordinal comparer makes keys case-sensitive: "cancelled" misses the "Cancelled" row and
    /// is returned as it is. Each tuple holds English, Hindi and Marathi in that order.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Hi, string Mr)> Table =
        new(StringComparer.Ordinal)
    {
        ["Executing"] = ("Executing…", "कर रही हूँ…", "करत आहे…"),
        ["DidntGetThat"] = ("Sorry, I didn't get that.", "माफ़ कीजिए, मैं समझ नहीं पाई।", "माफ करा, मला समजलं नाही."),
        ["HeardNothing"] = ("I didn't hear anything.", "मुझे कुछ सुनाई नहीं दिया।", "मला काही ऐकू आलं नाही."),
        ["Cancelled"] = ("Cancelled.", "रद्द किया।", "रद्द केलं."),
        ["Unavailable"] = ("Voice is unavailable right now.", "वॉइस अभी उपलब्ध नहीं है।", "व्हॉइस सध्या उपलब्ध नाही."),
        ["NotDuringCall"] = ("Voice commands are not available during a call.", "कॉल के दौरान वॉइस कमांड उपलब्ध नहीं हैं।", "कॉल चालू असताना व्हॉइस कमांड उपलब्ध नाहीत."),
        ["ThatDidntWork"] = ("That didn't work — please try again.", "यह काम नहीं किया — कृपया फिर कोशिश करें।", "ते जमलं नाही — कृपया पुन्हा प्रयत्न करा."),
        ["CallsNotAllowed"] = ("Calls are not enabled for your account.", "आपके खाते में कॉल चालू नहीं हैं।", "तुमच्या खात्यावर कॉल सुरू नाहीत."),
        ["CallQuestion"] = ("Call {0}?", "{0} को कॉल करूँ?", "{0} ला कॉल करू?"),
        ["VideoCallQuestion"] = ("Video call {0}?", "{0} को वीडियो कॉल करूँ?", "{0} ला व्हिडिओ कॉल करू?"),
        ["Calling"] = ("Calling {0}.", "{0} को कॉल कर रही हूँ।", "{0} ला कॉल करत आहे."),
        ["CallCancelled"] = ("Cancelled — no call was made.", "रद्द किया — कोई कॉल नहीं की।", "रद्द केलं — कॉल केला नाही."),
        ["OpenChatTapCall"] = ("Opened the chat with {0} — tap the call button to start.", "{0} की चैट खोल दी — कॉल शुरू करने के लिए कॉल बटन दबाइए।", "{0} ची चॅट उघडली — कॉल सुरू करण्यासाठी कॉल बटण दाबा."),
        ["CalendarOpened"] = ("Calendar opened.", "कैलेंडर खोल दिया।", "कॅलेंडर उघडलं."),
        ["ShowingAll"] = ("Showing all chats.", "सभी चैट दिखा रही हूँ।", "सर्व चॅट दाखवत आहे."),
        ["NoOneFound"] = ("No one found matching \"{0}\".", "\"{0}\" नाम का कोई नहीं मिला।", "\"{0}\" नावाचं कोणी सापडलं नाही."),
        ["Help"] = ("You can say: open chat with Priya; show unread chats, or show all; read my latest messages; send a message to Rahul saying I am on my way; reply saying yes; call Priya, or video call Priya — I always ask before dialling; search chats for the invoice; open my calendar; and cancel to stop.",
            "आप कह सकते हैं: प्रिया से चैट खोलो; अनरीड चैट दिखाओ, या सब दिखाओ; नए मैसेज पढ़ो; राहुल को मैसेज भेजो कि मैं रास्ते में हूँ; जवाब दो कि हाँ; प्रिया को कॉल करो, या वीडियो कॉल करो — कॉल से पहले मैं हमेशा पूछती हूँ; इनवॉइस वाले चैट ढूंढो; मेरा कैलेंडर खोलो; और रोकने के लिए रद्द करो।",
            "तुम्ही म्हणू शकता: प्रियाशी चॅट उघड; न वाचलेले चॅट दाखव, किंवा सगळे दाखव; नवीन मेसेज वाच; राहुलला मेसेज पाठव की मी येतोय; उत्तर दे की हो; प्रियाला कॉल कर, किंवा व्हिडिओ कॉल कर — कॉल आधी मी नेहमी विचारते; इनव्हॉइसचे चॅट शोध; माझं कॅलेंडर उघड; आणि थांबवण्यासाठी रद्द कर."),
    };

    /// <summary>
    /// Dictionary enumeration order is not guaranteed, so callers should not rely on keys coming
    /// back in declaration order.
    /// </summary>
    public static IEnumerable<string> Keys => Table.Keys;

    public static string Get(string key, string language)
    {
        // An unknown key comes back unchanged, so a mistyped key shows up as raw text instead of
        // throwing.
        if (!Table.TryGetValue(key, out var row)) return key;
        // Any normalised value other than Hindi or Marathi, including English and unrecognised
        // languages, takes the English column.
        var text = VoiceLanguage.Normalize(language) switch
        {
            VoiceLanguage.Hindi when !string.IsNullOrEmpty(row.Hi) => row.Hi,
            VoiceLanguage.Marathi when !string.IsNullOrEmpty(row.Mr) => row.Mr,
            _ => row.En,
        };
        return text;
    }

    /// <summary>
    /// Placeholders are positional: for "CallQuestion" with the argument "Priya", English gives
    /// "Call Priya?" and Hindi puts the name first, as in "Priya को कॉल करूँ?". If args has fewer
    /// items than the highest placeholder index, string.Format throws FormatException. Unknown keys
    /// are formatted too, so braces in them matter.
    /// </summary>
    public static string Format(string key, string language, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, Get(key, language), args);
}
