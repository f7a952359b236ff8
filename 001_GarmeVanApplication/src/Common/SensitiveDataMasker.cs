/*
 * Masks secrets in text before it is logged. It first blanks connection-string password values,
 * then blanks values that follow each listed key and ':' or '='. MaskException applies the same
 * masking to an exception's message and to the message of each inner exception.
 */
using System.Text.RegularExpressions;

namespace GarmeVan.Application.Common;

public static class SensitiveDataMasker
{
    private static readonly string[] SensitiveKeys = new[]
    {
        "Password",
        "PIN",
        "PasswordHash",
        "PasswordSalt",
        "PGPASSWORD",
        "password",
        "pwd",
        "ConnectionString"
    };

    private static readonly Regex ConnStrPasswordRegex = new Regex(
        @"(password\s*=\s*)([^;]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static string Mask(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;

        // Replaces everything up to the next ';', so "Host=x;Password=a b;" becomes
        // "Host=x;Password=********;", spaces included.
        var result = ConnStrPasswordRegex.Replace(input, "$1********");

        foreach (var key in SensitiveKeys)
        {
            // The value here stops at whitespace, ';', ',' or a line break, which is narrower than
            // the connection-string pattern above.
            var pattern = $@"({key}\s*[:=]\s*)([^\s;,\n\r]+)";
            var regex = new Regex(pattern, RegexOptions.IgnoreCase);
            result = regex.Replace(result, "$1********");
        }

        return result;
    }

    public static string MaskException(Exception? ex)
    {
        if (ex is null) return string.Empty;

        var masked = Mask(ex.Message);

        if (ex.InnerException is not null)
        {
            // Recurses through the inner-exception chain and joins the messages with " -> Inner:
            // "; stack traces are not included.
            masked += " -> Inner: " + MaskException(ex.InnerException);
        }

        return masked;
    }
}
