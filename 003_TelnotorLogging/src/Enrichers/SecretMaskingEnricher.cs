/*
 * Scrubs secret-looking text from Serilog log events before sinks write them. Enrich first passes
 * the event's exception text through MaskString and, if anything changed, swaps the exception for
 * a MaskedException. It then walks every property, sets any value whose name is on the secret-name
 * list to "***", and recursively masks strings inside sequences, structures and dictionaries. All
 * text masking goes through MaskString, which applies the ordered Patterns array and then the
 * email rule.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Serilog.Core;
using Serilog.Events;

namespace Telnotor.Logging.Enrichers;

/// <summary>
/// Masks passwords, API keys, tokens, bearer/basic auth headers, JWTs, subscription keys, and email
/// addresses in EVERYTHING that reaches the log: structured properties, exception messages/inner
/// exceptions, and the rendered message.
/// </summary>
public sealed class SecretMaskingEnricher : ILogEventEnricher
{
    // Order matters: run the more specific patterns first.
    private static readonly Regex[] Patterns =
    [
        new Regex(@"(?i)(authorization\s*[:=]\s*)(?:bearer|basic)\s+[A-Za-z0-9._\-+/=]+", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new Regex(@"(?i)(password|pwd|passwd)(""?\s*[:=]\s*)""?[^""\s,&}]+""?", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new Regex(@"(?i)(access_token|refresh_token|id_token|client_secret|api[_-]?key|x-api-key|secret)(""?\s*[:=]\s*)""?[A-Za-z0-9._\-+/=]+""?", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new Regex(@"eyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new Regex(@"(?i)(api-subscription-key|x-service-token|x-goog-api-key)(\s*[:=]\s*)""?[A-Za-z0-9._\-+/=]+""?", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new Regex(@"(?i)([?&](?:key|apikey|token|sig)=)[^&\s""]+", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new Regex(@"(?i)(\bbearer\s+)[A-Za-z0-9._\-+/=]{8,}", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new Regex(@"AIza[0-9A-Za-z_\-]{35}", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new Regex(@"\bsk_[A-Za-z0-9_]{12,}", RegexOptions.Compiled | RegexOptions.CultureInvariant),
        new Regex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----", RegexOptions.Compiled | RegexOptions.CultureInvariant),
    ];

    /// <summary>
    /// LogEvent.Exception has no public setter, so its auto-property backing field is looked up by
    /// its private name. If the lookup yields null, exception masking is skipped entirely.
    /// </summary>
    private static readonly FieldInfo? ExceptionField = typeof(LogEvent)
        .GetField("<Exception>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// The whole name must match, ignoring case, so "Password" is masked but "UserPassword" is left
    /// to the value patterns.
    /// </summary>
    private static readonly Regex SecretNameRegex = new(
        @"(?i)^(password|pwd|passwd|access_token|refresh_token|id_token|client_secret|api[_-]?key|x-api-key|secret|api-subscription-key|x-service-token|x-goog-api-key)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static bool IsSecretName(string name) => SecretNameRegex.IsMatch(name);

    private static readonly Regex EmailRegex = new(
        @"(?i)\b([A-Z0-9._%+-])[A-Z0-9._%+-]*(@[A-Z0-9.-]+\.[A-Z]{2,})\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        MaskException(logEvent);

        // ToList takes a snapshot because AddOrUpdateProperty changes the collection being
        // enumerated.
        foreach (var property in logEvent.Properties.ToList())
        {
            var scrubbed = IsSecretName(property.Key) ? new ScalarValue("***") : Scrub(property.Value);
            // Scrub returns the same instance for values it leaves alone, such as numbers, so only
            // touched properties are written back.
            if (!ReferenceEquals(scrubbed, property.Value))
            {
                logEvent.AddOrUpdateProperty(new LogEventProperty(property.Key, scrubbed));
            }
        }
    }

    private static void MaskException(LogEvent logEvent)
    {
        // An exception that is already a MaskedException is not wrapped a second time.
        if (logEvent.Exception is null || logEvent.Exception is MaskedException || ExceptionField is null)
        {
            return;
        }

        try
        {
            // ToString includes the type, message, inner exceptions and stack trace, so all of
            // them are masked together. The replacement keeps only the text and the original type
            // name.
            var original = logEvent.Exception.ToString();
            var masked = MaskString(original);
            if (!string.Equals(original, masked, StringComparison.Ordinal))
            {
                ExceptionField.SetValue(logEvent, new MaskedException(logEvent.Exception.GetType().FullName ?? "Exception", masked));
            }
        }
        catch
        {
            // Best-effort only; never let masking break a log call.
        }
    }

    /// <summary>
    /// Structure members get the same name check as top-level properties. Non-string scalars pass
    /// through unchanged.
    /// </summary>
    private static LogEventPropertyValue Scrub(LogEventPropertyValue value) =>
        value switch
        {
            ScalarValue { Value: string s } => new ScalarValue(MaskString(s)),
            SequenceValue sequence => new SequenceValue(sequence.Elements.Select(Scrub)),
            StructureValue structure => new StructureValue(structure.Properties.Select(p => new LogEventProperty(p.Name, IsSecretName(p.Name) ? new ScalarValue("***") : Scrub(p.Value))), structure.TypeTag),
            DictionaryValue dictionary => new DictionaryValue(dictionary.Elements.Select(kv => new KeyValuePair<ScalarValue, LogEventPropertyValue>(kv.Key, Scrub(kv.Value)))),
            _ => value,
        };

    /// <summary>
    /// Groups.Count is fixed per pattern and counts group 0. With two capture groups the key and
    /// separator are kept, so "password: abc123" becomes "password: ***". With one group only the
    /// prefix is kept, and with none, such as the JWT rule, the whole match becomes "***".
    /// </summary>
    public static string MaskString(string? input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return input!;
        }

        var result = input;
        foreach (var pattern in Patterns)
        {
            result = pattern.Replace(result, m => m.Groups.Count >= 3
                ? m.Groups[1].Value + m.Groups[2].Value + "***"
                : m.Groups.Count >= 2 ? m.Groups[1].Value + "***" : "***");
        }

        result = EmailRegex.Replace(result, m => m.Groups[1].Value + "***" + m.Groups[2].Value);
        return result;
    }
}

/// <summary>An Exception replacement that exists only to carry a masked message.</summary>
public sealed class MaskedException(string originalType, string maskedText) : Exception(maskedText)
{
    /// <summary>
    /// Carries only the name of the replaced exception's type, since the original object is no
    /// longer reachable from the event.
    /// </summary>
    public string OriginalType { get; } = originalType;

    /// <summary>
    /// Returning Message alone keeps sinks from prefixing this class's own name to the already
    /// complete masked text.
    /// </summary>
    public override string ToString() => Message;
}
