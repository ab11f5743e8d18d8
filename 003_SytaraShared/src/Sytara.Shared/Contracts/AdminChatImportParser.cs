/*
 * Turns an uploaded chat history into ImportedMessage records and helps map their senders to
 * users. Parse chooses JSON when the name ends in .json, or when the text starts with '[' and its
 * first line is not a WhatsApp line, since a bracketed WhatsApp timestamp also starts with '['.
 * Everything else is read line by line against WhatsAppLine. SenderNames and MatchUser then let a
 * caller pair each distinct sender with a user id by display name or phone.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sytara.Shared.Contracts;

/// <summary>Odczyt historii czatu do importu: eksport WhatsApp (.txt) albo JSON z listą wiadomości.</summary>
public static partial class AdminChatImportParser
{
    // „21.11.2026, 14:05 - Jan Kowalski: tekst” albo „[21.11.2026, 14:05:33] Jan Kowalski: tekst”
    [GeneratedRegex(@"^\[?(\d{1,2})[./](\d{1,2})[./](\d{2,4}),? (\d{1,2}):(\d{2})(?::\d{2})?\]? (?:[-–] )?([^:]+): (.*)$")]
    private static partial Regex WhatsAppLine();

    /// <summary>Wiadomości z pliku; JSON może rzucić <see cref="JsonException"/>.</summary>
    public static List<ImportedMessage> Parse(string fileName, string json) =>
        fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            || (json.TrimStart().StartsWith('[') && !WhatsAppLine().IsMatch(new StringReader(json.TrimStart()).ReadLine() ?? ""))
            ? JsonSerializer.Deserialize<List<ImportedMessage>>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? []
            : ParseWhatsApp(json);

    private static List<ImportedMessage> ParseWhatsApp(string text)
    {
        var result = new List<ImportedMessage>();
        // Line endings are normalized first so CRLF and LF exports split the same way.
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            // Leading U+200E marks are stripped before matching, since the pattern is anchored at
            // the line start.
            var m = WhatsAppLine().Match(line.TrimStart('\u200e'));
            // Non-matching lines before the first message, and empty lines, are dropped.
            if (m.Success)
            {
                var year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                // Day comes first: "21.11.26, 14:05" gives year 26 → 2026, month 11, day 21, 14:05
                // local, with seconds discarded; an impossible date such as 31.02 throws.
                var at = new DateTime(year < 100 ? 2000 + year : year, Num(m, 2), Num(m, 1), Num(m, 4), Num(m, 5), 0, DateTimeKind.Local);
                // No sender id; the name is the text before the first ": ", and the message text
                // is kept untrimmed.
                result.Add(new ImportedMessage(null, m.Groups[6].Value.Trim(), new DateTimeOffset(at), m.Groups[7].Value));
            }
            else if (result.Count > 0 && line.Length > 0)
            {
                // Wiadomość wielowierszowa: kolejne wiersze dołączamy do poprzedniej.
                result[^1] = result[^1] with { Text = result[^1].Text + "\n" + line };
            }
        }
        return result;
    }

    private static int Num(Match m, int group) => int.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);

    /// <summary>Nazwy nadawców w kolejności pierwszego wystąpienia.</summary>
    public static List<string> SenderNames(IEnumerable<ImportedMessage> messages) =>
        messages.Select(m => m.SenderName).OfType<string>().Distinct().ToList();

    /// <summary>Użytkownik o tej nazwie albo numerze telefonu.</summary>
    public static string? MatchUser(string name, IEnumerable<SytaraUser> users)
    {
        var n = name.Trim();
        var digits = Digits(n);
        // A display-name match wins, compared case-insensitively in the current culture.
        // Otherwise, for a name with at least nine digits, its last nine digits are matched
        // against the end of each user's phone digits: "+48 600 100 200" → "600100200" matches
        // "600-100-200".
        return users.FirstOrDefault(u => string.Equals(u.DisplayName.Trim(), n, StringComparison.CurrentCultureIgnoreCase))?.Id
            ?? (digits.Length >= 9 ? users.FirstOrDefault(u => Digits(u.Phone).EndsWith(digits[^9..]))?.Id : null);
    }

    /// <summary>
    /// Keeps only the digit characters, so spaces, dashes and '+' are ignored.
    /// </summary>
    private static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());
}
