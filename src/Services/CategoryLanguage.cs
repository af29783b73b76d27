/*
 * Detect works through a fixed sequence of steps against the Codes table and stops at the first
 * hit. The steps are: a delimited leading code, the first two words as a pair, a long first word,
 * an Ex-Yu start, words following an unrecognised delimited code, and lastly a short uppercase
 * code kept as an "x:" alias. Each result is a key plus the prefix text that produced it, or
 * English with a null prefix. DisplayName later turns that key into text through Names. The tables
 * are static and only read after initialisation, and GenericPrefixes decides when an unknown
 * delimited code is discarded.
 */
using System.Text.RegularExpressions;

namespace Cyvofen.Windows.Services;

/// <summary>
/// Detects the geographic or linguistic audience a provider category targets. This is
/// purpose-built for IPTV naming conventions, so it is not a natural-language detector:
/// country codes and geographic terms are recognised in the provider's leading prefix
/// and in the first words of the category name.
/// </summary>
public static partial class CategoryLanguage
{
    public const int Version = 2;

    /// <summary>
    /// Detect falls back to this key for blank names and for names nothing below can place.
    /// </summary>
    public const string English = "en";
    /// <summary>
    /// Reached through tokens like GLOBAL, INTL or WW; it is a real result, not a fallback.
    /// </summary>
    public const string International = "intl";

    /// <summary>
    /// Read only by DisplayName, with the default case-sensitive comparer, so keys must be passed
    /// in lower case as Detect produces them. Each value in Codes has an entry here.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        [English] = "English",
        [International] = "International",
        ["fr"] = "French",
        ["de"] = "German",
        ["nl"] = "Dutch",
        ["es"] = "Spanish",
        ["latam"] = "Latin American",
        ["pt"] = "Portuguese",
        ["it"] = "Italian",
        ["ar"] = "Arabic",
        ["tr"] = "Turkish",
        ["pl"] = "Polish",
        ["sv"] = "Swedish",
        ["no"] = "Norwegian",
        ["da"] = "Danish",
        ["fi"] = "Finnish",
        ["nordic"] = "Nordic",
        ["el"] = "Greek",
        ["sq"] = "Albanian",
        ["ru"] = "Russian",
        ["uk"] = "Ukrainian",
        ["ro"] = "Romanian",
        ["hu"] = "Hungarian",
        ["cs"] = "Czech & Slovak",
        ["bg"] = "Bulgarian",
        ["balkan"] = "Balkan",
        ["fa"] = "Persian",
        ["af"] = "Afghan",
        ["southasia"] = "South Asian",
        ["zh"] = "Chinese",
        ["ja"] = "Japanese",
        ["ko"] = "Korean",
        ["fil"] = "Filipino",
        ["th"] = "Thai",
        ["vi"] = "Vietnamese",
        ["id"] = "Southeast Asian",
        ["he"] = "Hebrew",
        ["ku"] = "Kurdish",
        ["hy"] = "Armenian",
        ["african"] = "African",
        ["caribbean"] = "Caribbean",
        ["lt"] = "Baltic",
        ["ka"] = "Georgian",
        ["az"] = "Azerbaijani",
        ["mt"] = "Maltese",
        ["is"] = "Icelandic",
    };

    /// <summary>
    /// Every Detect lookup ends here. Matching is ordinal and case-insensitive, and two-word
    /// entries need exactly one space, because Detect joins tokens with one. Tokens and keys are
    /// separate namespaces: the token "AF" gives "african", while the key "af" (Afghan) is reached
    /// through "AFG". An indexer-style initialiser replaces a repeated token silently, so the last
    /// assignment for a token is the one kept.
    /// </summary>
    private static readonly Dictionary<string, string> Codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UK"] = English, ["GB"] = English, ["EN"] = English, ["ENG"] = English, ["ENGLISH"] = English,
        ["US"] = English, ["USA"] = English, ["CA"] = English, ["CAN"] = English, ["AU"] = English,
        ["AUS"] = English, ["IE"] = English, ["IRE"] = English, ["NZ"] = English, ["UNITED KINGDOM"] = English,
        ["CANADA"] = English, ["AUSTRALIA"] = English, ["IRELAND"] = English, ["NEW ZEALAND"] = English,
        ["SCOTLAND"] = English, ["WALES"] = English, ["AMERICA"] = English, ["UNITED STATES"] = English,
        ["GLOBAL"] = International, ["INT"] = International, ["INTL"] = International, ["WORLD"] = International,
        ["MULTI"] = International, ["WW"] = International, ["INTERNATIONAL"] = International,
        ["FR"] = "fr", ["FRA"] = "fr", ["FRANCE"] = "fr", ["FRENCH"] = "fr",
        ["DE"] = "de", ["GER"] = "de", ["GERMANY"] = "de", ["GERMAN"] = "de", ["DEUTSCHLAND"] = "de",
        ["AT"] = "de", ["AUSTRIA"] = "de", ["CH"] = "de", ["SWISS"] = "de", ["SWITZERLAND"] = "de",
        ["NL"] = "nl", ["NED"] = "nl", ["NETHERLANDS"] = "nl", ["HOLLAND"] = "nl", ["DUTCH"] = "nl",
        ["BE"] = "nl", ["BEL"] = "nl", ["BELGIUM"] = "nl", ["VL"] = "nl",
        ["ES"] = "es", ["ESP"] = "es", ["SPAIN"] = "es", ["ESPAÑA"] = "es", ["ESPANA"] = "es", ["SPANISH"] = "es",
        ["LAT"] = "latam", ["LATAM"] = "latam", ["LATIN"] = "latam", ["LATINO"] = "latam",
        ["MX"] = "latam", ["MEX"] = "latam", ["MEXICO"] = "latam", ["CO"] = "latam", ["COLOMBIA"] = "latam",
        ["CL"] = "latam", ["CHILE"] = "latam", ["PE"] = "latam", ["PERU"] = "latam", ["ARG"] = "latam",
        ["ARGENTINA"] = "latam", ["PARAGUAY"] = "latam", ["URUGUAY"] = "latam", ["COSTA RICA"] = "latam",
        ["VENEZUELA"] = "latam", ["ECUADOR"] = "latam", ["BOLIVIA"] = "latam", ["DOMINICAN"] = "latam",
        ["PUERTO RICO"] = "latam",
        ["PT"] = "pt", ["POR"] = "pt", ["PORTUGAL"] = "pt", ["BR"] = "pt", ["BRA"] = "pt", ["BRAZIL"] = "pt",
        ["BRASIL"] = "pt",
        ["IT"] = "it", ["ITA"] = "it", ["ITALY"] = "it", ["ITALIA"] = "it",
        ["PL"] = "pl", ["POL"] = "pl", ["POLAND"] = "pl", ["POLSKA"] = "pl",
        ["TR"] = "tr", ["TUR"] = "tr", ["TURKEY"] = "tr", ["TURKIYE"] = "tr", ["TÜRKIYE"] = "tr",
        ["SE"] = "sv", ["SWE"] = "sv", ["SWEDEN"] = "sv", ["SVERIGE"] = "sv",
        ["NO"] = "no", ["NOR"] = "no", ["NORWAY"] = "no", ["NORGE"] = "no",
        ["DK"] = "da", ["DEN"] = "da", ["DENMARK"] = "da", ["DANMARK"] = "da",
        ["FI"] = "fi", ["FIN"] = "fi", ["FINLAND"] = "fi", ["SUOMI"] = "fi",
        ["SCAN"] = "nordic", ["NORDIC"] = "nordic", ["SCANDINAVIA"] = "nordic",
        ["IS"] = "is", ["ICELAND"] = "is",
        ["GR"] = "el", ["GRE"] = "el", ["GREECE"] = "el", ["GREEK"] = "el", ["CY"] = "el", ["CYPRUS"] = "el",
        ["AL"] = "sq", ["ALB"] = "sq", ["ALBANIA"] = "sq", ["KOSOVO"] = "sq", ["KO"] = "sq",
        ["RU"] = "ru", ["RUS"] = "ru", ["RUSSIA"] = "ru", ["BY"] = "ru", ["BELARUS"] = "ru",
        ["KA"] = "ru", ["KAZAKHSTAN"] = "ru", ["KAZACHSTAN"] = "ru",
        ["UA"] = "uk", ["UKR"] = "uk", ["UKRAINE"] = "uk",
        ["RO"] = "ro", ["ROM"] = "ro", ["ROMANIA"] = "ro", ["MOLDOVA"] = "ro",
        ["HU"] = "hu", ["HUN"] = "hu", ["HUNGARY"] = "hu",
        ["CZ"] = "cs", ["CZE"] = "cs", ["CZECH"] = "cs", ["SK"] = "cs", ["SVK"] = "cs", ["SLOVAKIA"] = "cs",
        ["BG"] = "bg", ["BUL"] = "bg", ["BULGARIA"] = "bg",
        ["EXYU"] = "balkan", ["EX-YU"] = "balkan", ["YU"] = "balkan", ["BALKAN"] = "balkan",
        ["RS"] = "balkan", ["SRB"] = "balkan", ["SERBIA"] = "balkan",
        ["HR"] = "balkan", ["CRO"] = "balkan", ["CROATIA"] = "balkan",
        ["BA"] = "balkan", ["BIH"] = "balkan", ["BOSNIA"] = "balkan",
        ["SI"] = "balkan", ["SLO"] = "balkan", ["SLOVENIA"] = "balkan",
        ["MK"] = "balkan", ["MACEDONIA"] = "balkan", ["ME"] = "balkan", ["MONTENEGRO"] = "balkan",
        ["BH"] = "balkan", ["CG"] = "balkan", ["SL"] = "balkan",
        ["LT"] = "lt", ["LITHUANIA"] = "lt", ["LV"] = "lt", ["LATVIA"] = "lt",
        ["EE"] = "lt", ["EST"] = "lt", ["ESTONIA"] = "lt", ["BALTIC"] = "lt",
        ["MT"] = "mt", ["MALTA"] = "mt",
        ["AR"] = "ar", ["ARA"] = "ar", ["ARAB"] = "ar", ["ARABIC"] = "ar", ["MENA"] = "ar",
        ["SA"] = "ar", ["KSA"] = "ar", ["UAE"] = "ar", ["EG"] = "ar", ["EGYPT"] = "ar",
        ["MA"] = "ar", ["MOROCCO"] = "ar", ["DZ"] = "ar", ["ALGERIA"] = "ar",
        ["TN"] = "ar", ["TUNISIA"] = "ar", ["IQ"] = "ar", ["IRAQ"] = "ar", ["SY"] = "ar", ["SYRIA"] = "ar",
        ["LB"] = "ar", ["LEBANON"] = "ar", ["JO"] = "ar", ["JORDAN"] = "ar", ["SUDAN"] = "ar",
        ["LIBYA"] = "ar", ["QATAR"] = "ar", ["KUWAIT"] = "ar", ["GULF"] = "ar",
        ["IR"] = "fa", ["IRN"] = "fa", ["IRAN"] = "fa", ["PERSIAN"] = "fa", ["FARSI"] = "fa",
        ["AFG"] = "af", ["AFGHANISTAN"] = "af",
        ["KU"] = "ku", ["KUR"] = "ku", ["KURD"] = "ku", ["KURDISH"] = "ku", ["KURDISTAN"] = "ku",
        ["AM"] = "hy", ["ARM"] = "hy", ["ARMENIA"] = "hy",
        ["GE"] = "ka", ["GEO"] = "ka", ["GEORGIA"] = "ka",
        ["AZ"] = "az", ["AZE"] = "az", ["AZERBAIJAN"] = "az",
        ["IL"] = "he", ["ISR"] = "he", ["ISRAEL"] = "he", ["HEBREW"] = "he",
        ["IN"] = "southasia", ["IND"] = "southasia", ["INDIA"] = "southasia", ["AS"] = "southasia",
        ["ASIAN"] = "southasia", ["PK"] = "southasia", ["PAK"] = "southasia", ["PAKISTAN"] = "southasia",
        ["BD"] = "southasia", ["BANGLA"] = "southasia", ["BANGLADESH"] = "southasia", ["LK"] = "southasia",
        ["SRI LANKA"] = "southasia", ["NP"] = "southasia", ["NEPAL"] = "southasia", ["PUNJABI"] = "southasia",
        ["TAMIL"] = "southasia", ["HINDI"] = "southasia", ["URDU"] = "southasia",
        ["CN"] = "zh", ["CHN"] = "zh", ["CHINA"] = "zh", ["CHINESE"] = "zh",
        ["HK"] = "zh", ["HONG KONG"] = "zh", ["TW"] = "zh", ["TAI"] = "zh", ["TAIWAN"] = "zh",
        ["JP"] = "ja", ["JPN"] = "ja", ["JAPAN"] = "ja",
        ["KR"] = "ko", ["KOR"] = "ko", ["KOREA"] = "ko",
        ["PH"] = "fil", ["PHI"] = "fil", ["PHILIPPINES"] = "fil", ["PINOY"] = "fil",
        ["TH"] = "th", ["THA"] = "th", ["THAILAND"] = "th",
        ["VN"] = "vi", ["VIE"] = "vi", ["VIETNAM"] = "vi", ["VT"] = "vi",
        ["ID"] = "id", ["INDONESIA"] = "id", ["MY"] = "id", ["MALAYSIA"] = "id",
        ["SG"] = "id", ["SINGAPORE"] = "id",
        ["AF"] = "african", ["AFR"] = "african", ["AFRICA"] = "african", ["AFRICAN"] = "african",
        ["NG"] = "african", ["NIGERIA"] = "african", ["ZA"] = "african", ["SOUTH AFRICA"] = "african",
        ["KE"] = "african", ["KENYA"] = "african", ["GH"] = "african", ["GHANA"] = "african",
        ["SO"] = "african", ["SOMALI"] = "african", ["SOMALIA"] = "african",
        ["CARIB"] = "caribbean", ["CARIBBEAN"] = "caribbean", ["JM"] = "caribbean", ["JAMAICA"] = "caribbean",
        ["TT"] = "caribbean",
        ["QC"] = "fr", ["QUEBEC"] = "fr", ["QUÉBEC"] = "fr", ["LUXEMBOURG"] = "fr",
        ["BAN"] = "southasia",
    };

    // Provider-wide prefixes that describe the programme rather than a country.
    private static readonly HashSet<string> GenericPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "LIVE", "PPV", "VIP", "VOD", "HD", "FHD", "UHD", "SD", "TV", "NEW", "TOP", "KIDS",
        "XXX", "ADULT", "PRIME", "MAX", "PLUS", "SPORT", "SPORTS", "SPT", "MU", "NA", "EVENTS",
        "NEWS", "MOVIES", "FILM", "FILMS", "SERIES", "MUSIC", "DOC", "DOCS", "EPL", "NFL",
        "NBA", "NHL", "MLB", "UFC", "WWE", "F1",
    };

    /// <summary>
    /// A null key shows as English, and a known key shows its Names entry. An alias key such as
    /// "x:CF" loses its "x:" and shows "CF". Any other string is returned unchanged rather than
    /// throwing.
    /// </summary>
    public static string DisplayName(string? key) =>
        key is null ? "English"
        : Names.TryGetValue(key, out var name) ? name
        : key.StartsWith("x:") ? key[2..]
        : key;

    /// <summary>
    /// The order of the steps below is the precedence: a delimited code at the start outranks every
    /// word after it. The prefix is null only in the English fallbacks.
    /// </summary>
    public static (string Language, string? Prefix) Detect(string? categoryName)
    {
        // Null, empty or whitespace-only input yields English with no prefix.
        if (string.IsNullOrWhiteSpace(categoryName)) return (English, null);
        // Leading brackets, bars, hashes, stars and spaces are stripped. "[DE] Kino" becomes "DE]
        // Kino", where the remaining "]" acts as the delimiter.
        var value = categoryName.Trim().TrimStart('[', '(', '|', '#', '★', '*', ' ');

        // Anchored at the start. The match includes the delimiter, which the alias step below uses
        // to find where the rest of the name begins.
        var match = PrefixPattern().Match(value);
        if (match.Success)
        {
            // A trailing dot is trimmed for the lookup, so "FR. | Films" captures "FR." and
            // resolves to "fr".
            var code = match.Groups["code"].Value.Trim().TrimEnd('.');
            // The code is returned in upper case, so "uk: Sport" gives ("en", "UK"). A spaced code
            // also works: "Sri Lanka | Tamil" gives ("southasia", "SRI LANKA").
            if (Lookup(code) is { } language) return (language, code.ToUpperInvariant());
        }

        // Splitting on '-' breaks "Ex-Yu" into two tokens. ')' and ']' are not separators here,
        // unlike in the alias step.
        var tokens = value.Split([' ', '|', ':', '-', '/', '(', '['], StringSplitOptions.RemoveEmptyEntries);
        // Covers undelimited two-word places. For example, "United Kingdom Sports" gives ("en",
        // "United Kingdom"), keeping the original casing.
        if (tokens.Length >= 2 && Lookup($"{tokens[0]} {tokens[1]}") is { } pair && tokens[0].Length > 2)
            return (pair, $"{tokens[0]} {tokens[1]}");
        // The first token alone must exceed three characters. That keeps words such as "MY" in "MY
        // List" from mapping to Southeast Asian, while "Germany Bundesliga" still gives ("de",
        // "Germany").
        if (tokens.Length >= 1 && tokens[0].Length > 3 && Lookup(tokens[0]) is { } one)
            return (one, tokens[0]);

        // Ex-Yu has no ISO code; recognise its spelling.
        if (value.StartsWith("Ex-Yu", StringComparison.OrdinalIgnoreCase)) return ("balkan", "Ex-Yu");

        // Reached only when a delimited code matched but no lookup so far succeeded.
        if (match.Success)
        {
            // Some providers use an arbitrary uppercase alias, such as CF4K. If anything
            // after the alias maps to a country or language, prefer that geography.
            var code = match.Groups["code"].Value.Trim();
            // Slicing by the match length skips the delimiter too. "VIP: Poland Sports" leaves "
            // Poland Sports", split into "Poland" and "Sports".
            var aliasTokens = value[match.Length..]
                .Split([' ', '|', ':', '-', '/', '(', ')', '[', ']'], StringSplitOptions.RemoveEmptyEntries);
            // At each position the token pair is tried before the single token, and the first hit
            // returns with the raw code as prefix.
            for (var i = 0; i < aliasTokens.Length; i++)
            {
                // Pairs have no length limit. For example, "VIP | New Zealand" returns ("en",
                // "VIP").
                if (i + 1 < aliasTokens.Length && Lookup($"{aliasTokens[i]} {aliasTokens[i + 1]}") is { } next)
                    return (next, code.ToUpperInvariant());
                // Single tokens need more than three characters, so "VIP: Poland Sports" returns
                // ("pl", "VIP").
                if (aliasTokens[i].Length > 3 && Lookup(aliasTokens[i]) is { } single)
                    return (single, code.ToUpperInvariant());
            }

            // A programme-type code with no place after it, such as "VIP: Movies", counts as
            // English with no prefix.
            if (GenericPrefixes.Contains(code))
                return (English, null);
            // Two to four uppercase letters become an alias key: "ABC: Movies" gives ("x:ABC",
            // "ABC"). Lower or mixed case, spaces and the untrimmed trailing dot all fail this
            // test and reach English.
            if (code.Length is >= 2 and <= 4 && code.All(char.IsLetter) && code.All(char.IsUpper) &&
                !GenericPrefixes.Contains(code))
                return ($"x:{code}", code);
        }

        // Also covers names with no delimited prefix at all, such as "Movies 2024".
        return (English, null);
    }

    /// <summary>
    /// Trims the token and returns null when it is unknown; null sends Detect on to its next step.
    /// </summary>
    private static string? Lookup(string token) =>
        Codes.TryGetValue(token.Trim(), out var language) ? language : null;

    /// <summary>
    /// The code is one letter plus at most 14 letters, spaces, dots or hyphens, so it has no digits
    /// and is at most 15 characters long. The lazy repeat stops at the first spot followed by
    /// optional whitespace and one of ':', '|', ']', ')' or a spaced hyphen. For example, "Latin
    /// America - Movies" captures "Latin America".
    /// </summary>
    [GeneratedRegex(@"^(?<code>[\p{L}][\p{L} .\-]{0,14}?)\s*(:|\||\s-\s|\]|\))", RegexOptions.CultureInvariant)]
    private static partial Regex PrefixPattern();
}
