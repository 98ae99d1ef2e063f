using System.Text;
using System.Text.RegularExpressions;

namespace GarvaRio.Core.Voice;

/// <summary>
/// Reads the command set of <see cref="VoiceIntentKind"/> out of a transcript, with the phrasings
/// the help text teaches (<see cref="VoiceStrings"/> "Help") in English, Hindi and Marathi. The
/// transcript's language picks the rules; Hindi and Marathi speakers may also use the English
/// phrasing. Anything that matches no rule is <see cref="VoiceIntentKind.None"/>.
/// </summary>
public static class VoiceIntentParser
{
    private sealed record Rule(Regex Pattern, Func<Match, VoiceIntent> Build);

    private static readonly Rule[] English =
    [
        Make(@"(?:cancel|stop|never\s*mind)", _ => new(VoiceIntentKind.Cancel)),
        Make(@"(?:help|what can (?:i|you) (?:say|do))", _ => new(VoiceIntentKind.Help)),
        Make(@"(?:(?:make|start) a\s+)?video call (?:to\s+|with\s+)?(?<who>.+)", m => Who(VoiceIntentKind.VideoCallPerson, m)),
        Make(@"(?:call|phone|ring|dial) (?<who>.+)", m => Who(VoiceIntentKind.CallPerson, m)),
        Make(@"(?:send (?:a\s+)?message to|message|text|tell) (?<who>.+?) (?:saying|that) (?<msg>.+)", Send),
        Make(@"(?:reply|respond)(?:\s+(?:saying|with|that))?\s+(?<msg>.+)", m => new(VoiceIntentKind.ReplySaying, null, m.Groups["msg"].Value)),
        Make(@"(?:show|open|list)(?: me)?(?: my| the)? unread(?: chats| messages)?", _ => new(VoiceIntentKind.ShowUnread)),
        Make(@"(?:show|open|list)(?: me)? (?:all|everything)(?: (?:my |the )?chats)?", _ => new(VoiceIntentKind.ShowAllChats)),
        Make(@"read(?: me)?(?: my| the)?(?: latest| last| new| recent)? (?:messages?|chats?)", _ => new(VoiceIntentKind.ReadLatest)),
        Make(@"(?:open|show)(?: me)?(?: my| the)? calendar", _ => new(VoiceIntentKind.OpenCalendar)),
        Make(@"(?:search|find|look up)(?: (?:my |the )?(?:chats|messages))?(?: for)? (?:(?:the|a|an) )?(?<topic>.+)", Topic),
        Make(@"(?:(?:open|start|show)\s+(?:the\s+|a\s+|my\s+)?)?chats? with (?<who>.+)", m => Who(VoiceIntentKind.OpenChatWith, m)),
    ];

    private static readonly Rule[] Hindi =
    [
        Make(@"रद्द(?:\s+(?:करो|कीजिए|करें))?|रुको", _ => new(VoiceIntentKind.Cancel)),
        Make(@"मदद(?:\s+(?:करो|कीजिए))?|हेल्प", _ => new(VoiceIntentKind.Help)),
        Make(@"(?<who>.+?)\s+को\s+वीडियो\s+कॉल\s+(?:करो|कीजिए|करें)", m => Who(VoiceIntentKind.VideoCallPerson, m)),
        Make(@"(?<who>.+?)\s+को\s+(?:कॉल|फ़ोन|फोन)\s+(?:करो|कीजिए|करें|लगाओ)", m => Who(VoiceIntentKind.CallPerson, m)),
        Make(@"(?<who>.+?)\s+को\s+(?:मैसेज|संदेश)\s+(?:भेजो|भेजिए|भेजें)\s+कि\s+(?<msg>.+)", Send),
        Make(@"(?:जवाब|उत्तर)\s+(?:दो|दीजिए|दें)\s+कि\s+(?<msg>.+)", m => new(VoiceIntentKind.ReplySaying, null, m.Groups["msg"].Value)),
        Make(@"(?:अनरीड|बिना\s+पढ़े|न\s+पढ़े)\s+(?:चैट|मैसेज)\s+(?:दिखाओ|दिखाइए|दिखाएं)", _ => new(VoiceIntentKind.ShowUnread)),
        Make(@"(?:सब|सभी|सारी|सारे)(?:\s+चैट)?\s+(?:दिखाओ|दिखाइए|दिखाएं)", _ => new(VoiceIntentKind.ShowAllChats)),
        Make(@"(?:नए|नये|लेटेस्ट|ताज़ा)\s+(?:मैसेज|संदेश)\s+(?:पढ़ो|पढ़िए|पढ़ें|सुनाओ)", _ => new(VoiceIntentKind.ReadLatest)),
        Make(@"(?:मेरा\s+)?कैलेंडर\s+(?:खोलो|खोलिए|दिखाओ)", _ => new(VoiceIntentKind.OpenCalendar)),
        Make(@"(?<topic>.+?)\s+(?:वाले|वाली|के)\s+(?:चैट|मैसेज)\s+(?:ढूंढो|ढूँढो|खोजो|ढूंढिए)", Topic),
        Make(@"(?<who>.+?)\s+(?:से|के\s+साथ)\s+चैट\s+(?:खोलो|खोलिए|खोलें)", m => Who(VoiceIntentKind.OpenChatWith, m)),
    ];

    /// <summary>Marathi joins the case ending to the name (प्रियाला, प्रियाशी), so the name is the
    /// text before it.</summary>
    private static readonly Rule[] Marathi =
    [
        Make(@"रद्द(?:\s+(?:कर|करा))?|थांब|थांबा", _ => new(VoiceIntentKind.Cancel)),
        Make(@"मदत(?:\s+(?:कर|करा))?|हेल्प", _ => new(VoiceIntentKind.Help)),
        Make(@"(?<who>.+?)(?:ला|ना)\s+व्हिडिओ\s+कॉल\s+(?:कर|करा)", m => Who(VoiceIntentKind.VideoCallPerson, m)),
        Make(@"(?<who>.+?)(?:ला|ना)\s+(?:कॉल|फोन)\s+(?:कर|करा|लाव|लावा)", m => Who(VoiceIntentKind.CallPerson, m)),
        Make(@"(?<who>.+?)(?:ला|ना)\s+(?:मेसेज|संदेश)\s+(?:पाठव|पाठवा)\s+(?:की|कि)\s+(?<msg>.+)", Send),
        Make(@"उत्तर\s+(?:दे|द्या)\s+(?:की|कि)\s+(?<msg>.+)", m => new(VoiceIntentKind.ReplySaying, null, m.Groups["msg"].Value)),
        Make(@"(?:न\s+वाचलेले|न\s+वाचलेल्या|अनरीड)\s+(?:चॅट|मेसेज)\s+(?:दाखव|दाखवा)", _ => new(VoiceIntentKind.ShowUnread)),
        Make(@"(?:सगळे|सगळी|सर्व)(?:\s+चॅट)?\s+(?:दाखव|दाखवा)", _ => new(VoiceIntentKind.ShowAllChats)),
        Make(@"(?:नवीन|नवे|लेटेस्ट)\s+(?:मेसेज|संदेश)\s+(?:वाच|वाचा)", _ => new(VoiceIntentKind.ReadLatest)),
        Make(@"(?:माझं\s+|माझे\s+)?कॅलेंडर\s+(?:उघड|उघडा|दाखव)", _ => new(VoiceIntentKind.OpenCalendar)),
        Make(@"(?<topic>.+?)(?:चे|च्या|ची)\s+(?:चॅट|मेसेज)\s+(?:शोध|शोधा)", Topic),
        Make(@"(?<who>.+?)(?:शी|\s+सोबत)\s+चॅट\s+(?:उघड|उघडा)", m => Who(VoiceIntentKind.OpenChatWith, m)),
    ];

    /// <summary>
    /// Parses a transcript heard in <paramref name="language"/> (any code <see cref="VoiceLanguage.Normalize"/>
    /// understands; English when unknown). The whole utterance must match a rule.
    /// </summary>
    public static VoiceIntent Parse(string? transcript, string? language)
    {
        var text = Clean(transcript);
        if (text.Length == 0) return new VoiceIntent(VoiceIntentKind.None);

        var rules = VoiceLanguage.Normalize(language) switch
        {
            VoiceLanguage.Hindi => Hindi.Concat(English),
            VoiceLanguage.Marathi => Marathi.Concat(English),
            _ => English,
        };
        foreach (var rule in rules)
        {
            var match = rule.Pattern.Match(text);
            if (match.Success) return rule.Build(match);
        }
        return new VoiceIntent(VoiceIntentKind.None);
    }

    /// <summary>
    /// Drops the end punctuation recognizers add, a leading or trailing "please", and repeated
    /// spaces. Composed form (NFC) makes a nukta letter compare the same however it was encoded.
    /// </summary>
    private static string Clean(string? transcript)
    {
        var text = Regex.Replace((transcript ?? string.Empty).Normalize(NormalizationForm.FormC), @"\s+", " ")
            .Trim().TrimEnd('.', '!', '?', '।', ',', ' ');
        text = Regex.Replace(text, @"^please,?\s+|,?\s+please$", string.Empty, RegexOptions.IgnoreCase);
        return text.Trim();
    }

    private static Rule Make(string pattern, Func<Match, VoiceIntent> build) => new(
        new Regex("^(?:" + pattern.Normalize(NormalizationForm.FormC) + ")$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
        build);

    private static VoiceIntent Who(VoiceIntentKind kind, Match m) => new(kind, m.Groups["who"].Value.Trim());

    private static VoiceIntent Topic(Match m) => new(VoiceIntentKind.SearchMessages, m.Groups["topic"].Value.Trim());

    private static VoiceIntent Send(Match m) =>
        new(VoiceIntentKind.SendMessageTo, m.Groups["who"].Value.Trim(), m.Groups["msg"].Value.Trim());
}
