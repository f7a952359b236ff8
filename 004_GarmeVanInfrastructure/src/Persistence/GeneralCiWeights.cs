using System.Globalization;
using System.Text;

namespace GarmeVan.Infrastructure.Persistence;

/// <summary>
/// Folding table of <see cref="GeneralCiCollation"/>, in the manner of MariaDB's
/// <c>utf8mb4_general_ci</c>: every UTF-16 unit maps to the upper-case form of its base letter,
/// so case and accents do not count ("şeker" = "SEKER", "ılık" = "ILIK", "İzmir" = "izmir").
/// The table is worked out from Unicode data at start-up rather than typed in.
/// </summary>
internal static class GeneralCiWeights
{
    /// <summary>
    /// Flat (from, to) pairs of UTF-16 units; units that are not listed fold to themselves.
    /// </summary>
    public static readonly int[] PairsForMap = Build();

    private static int[] Build()
    {
        var pairs = new List<int>(2 * 2048);
        for (int c = 0; c <= char.MaxValue; c++)
        {
            // Surrogate halves cannot stand alone; GeneralCiCollation folds them to U+FFFD itself.
            if (c is >= 0xD800 and <= 0xDFFF)
            {
                continue;
            }

            char folded = Fold((char)c);
            if (folded != c)
            {
                pairs.Add(c);
                pairs.Add(folded);
            }
        }

        return pairs.ToArray();
    }

    /// <summary>
    /// Base letter of the canonical decomposition (accents dropped), then upper case. İ
    /// decomposes to I + dot above; the invariant upper case leaves dotless ı alone, so it is
    /// mapped to I here and both Turkish i's meet the Latin ones. German ß weighs as S, as in
    /// general_ci.
    /// </summary>
    private static char Fold(char c)
    {
        switch (c)
        {
            case 'ı':
                return 'I';
            case 'ß':
                return 'S';
        }

        char baseChar = c;
        // Only letters carry accents; other units (some of which Normalize refuses) are left whole.
        string decomposed = char.IsLetter(c) ? c.ToString().Normalize(NormalizationForm.FormD) : string.Empty;
        // Only a letter followed by nothing but combining marks counts as "letter + accents";
        // other decompositions (e.g. Hangul syllables into jamo) keep the unit as it is.
        if (decomposed.Length > 1 && decomposed.Skip(1).All(IsMark))
        {
            baseChar = decomposed[0];
        }

        return char.ToUpperInvariant(baseChar);
    }

    private static bool IsMark(char c) =>
        CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.NonSpacingMark
            or UnicodeCategory.SpacingCombiningMark
            or UnicodeCategory.EnclosingMark;
}
