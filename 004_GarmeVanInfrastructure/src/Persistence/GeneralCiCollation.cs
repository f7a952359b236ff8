namespace GarmeVan.Infrastructure.Persistence;

/// <summary>
/// Case- and accent-insensitive collation built on a character folding table,
/// with comparison, <c>instr</c> and <c>LIKE</c> helpers.
/// </summary>
public static class GeneralCiCollation
{
    /// <summary>The collation name.</summary>
    public const string Name = "ZV_CI";

    /// <summary>Equality by folded sort key.</summary>
    public static IEqualityComparer<string> EqualityComparer { get; } = new Comparer();

    /// <summary>Ordering by <see cref="Compare"/>.</summary>
    public static IComparer<string> Ordering { get; } = new Comparer();

    /// <summary>
    /// Starts from the identity map over all 65536 UTF-16 units, then overwrites the entries listed
    /// as from/to pairs.
    /// </summary>
    private static char[] BuildMap()
    {
        var map = new char[65536];
        for (int c = 0; c < map.Length; c++)
        {
            map[c] = (char)c;
        }

        for (int i = 0; i < GeneralCiWeights.PairsForMap.Length; i += 2)
        {
            map[GeneralCiWeights.PairsForMap[i]] = (char)GeneralCiWeights.PairsForMap[i + 1];
        }
        return map;
    }

    private static readonly char[] Map = BuildMap();

    /// <summary>
    /// The case/accent-folded form of one code point. A code point without folding
    /// maps to itself; surrogates and values outside the BMP map to U+FFFD.
    /// </summary>
    public static char Weight(int codePoint)
    {
        // Lone surrogates (0xD800-0xDFFF) and values outside 0-0xFFFF fold to U+FFFD instead of
        // indexing the map.
        return codePoint is >= 0 and < 0xD800 or > 0xDFFF and <= char.MaxValue ? Map[codePoint] : '\uFFFD';
    }

    /// <summary>The folded form of a string.</summary>
    public static string Weights(string value)
    {
        // Output has one char per input char except that a valid surrogate pair becomes one char,
        // so folded indexes can differ from indexes in the input.
        var sb = new System.Text.StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                // A surrogate pair folds to a single replacement char.
                sb.Append('\uFFFD');
                i++;
            }
            else
            {
                sb.Append(Weight(c));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// PAD SPACE rule: the folded form without trailing spaces, so "abc" = "abc ".
    /// </summary>
    public static string SortKey(string value) => Weights(value).TrimEnd(' ');

    /// <summary>
    /// Three-way collation comparison.
    /// </summary>
    public static int Compare(string x, string y)
    {
        // Same reference, including both null, compares equal before any null checks.
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        // null sorts lowest.
        if (x is null)
        {
            return -1;
        }

        if (y is null)
        {
            return 1;
        }

        string a = SortKey(x);
        string b = SortKey(y);
        int n = Math.Min(a.Length, b.Length);
        for (int i = 0; i < n; i++)
        {
            if (a[i] != b[i])
            {
                return a[i] < b[i] ? -1 : 1;
            }
        }

        // After a common prefix the longer key's next char is weighed against a padding space.
        if (a.Length == b.Length)
        {
            return 0;
        }
        else if (a.Length <= b.Length)
        {
            // Under PAD SPACE the shorter key counts as padded with spaces, so a next char at or
            // above a space makes the longer key greater and one below a space makes it smaller.
            return b[n] >= ' ' ? -1 : 1;
        }
        else
        {
            return a[n] >= ' ' ? 1 : -1;
        }
    }

    /// <summary><see cref="Compare"/> == 0.</summary>
    public static bool AreEqual(string x, string y)
    {
        return Compare(x, y) == 0;
    }

    /// <summary>
    /// <c>instr(haystack, needle)</c> under this collation: 1-based index of the first
    /// fold-equal occurrence, <c>0</c> if absent, and <c>1</c> for an empty needle.
    /// </summary>
    public static int Instr(string haystack, string needle)
    {
        // An empty needle returns 1, and the haystack is not read in that case.
        if (needle.Length == 0)
        {
            return 1;
        }

        string w = Weights(haystack);
        // IndexOf returns -1 when nothing is found, so adding 1 gives 0 for absent and a 1-based
        // position otherwise.
        return w.IndexOf(Weights(needle), StringComparison.Ordinal) + 1;
    }

    /// <summary>
    /// <c>value LIKE pattern</c> with the optional <c>ESCAPE</c> character.
    /// <para>
    /// <c>%</c> matches any run, <c>_</c> exactly one character; the escape character
    /// makes the following character a literal. <see langword="null"/> means no escape.
    /// </para>
    /// </summary>
    public static bool Like(string pattern, string value, char? escape = null)
    {
        List<Token> tokens = ToTokens(pattern, escape);
        string w = Weights(value);
        return Match(tokens, 0, w, 0);
    }

    private readonly record struct Token(TokenKind Kind, char Weight);

    private enum TokenKind
    {
        Literal,
        One,
        Any,
    }

    private static List<Token> ToTokens(string pattern, char? escape)
    {
        var tokens = new List<Token>(pattern.Length);
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            // An escape char as the last pattern char has nothing to escape, so it falls through
            // and is matched like any other char.
            if (escape != null && c == escape.Value && i + 1 < pattern.Length)
            {
                i++;
                // An escaped char is always a literal, even when it is % or _, and it is folded
                // just like the value.
                tokens.Add(new Token(TokenKind.Literal, WeightAt(pattern, ref i)));
            }
            else if (c == '%')
            {
                // "%%" collapses to a single match-any.
                if (tokens.Count != 0 && tokens[^1].Kind == TokenKind.Any)
                {
                    continue;
                }

                tokens.Add(new Token(TokenKind.Any, '\0'));
            }
            else if (c == '_')
            {
                tokens.Add(new Token(TokenKind.One, '\0'));
            }
            else
            {
                tokens.Add(new Token(TokenKind.Literal, WeightAt(pattern, ref i)));
            }
        }

        return tokens;
    }

    private static char WeightAt(string s, ref int i)
    {
        char c = s[i];
        if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
        {
            i++;
            return '\uFFFD';
        }

        return Weight(c);
    }

    /// <summary>
    /// Recursive LIKE matcher over the folded value.
    /// </summary>
    private static bool Match(List<Token> p, int pi, string v, int vi)
    {
        for (; pi < p.Count; pi++)
        {
            Token t = p[pi];
            switch (t.Kind)
            {
                case TokenKind.One:
                    if (vi >= v.Length)
                    {
                        return false;
                    }

                    vi++;
                    break;
                case TokenKind.Any:
                    // A trailing % matches any remainder, including an empty one, without trying
                    // each split.
                    if (pi == p.Count - 1)
                    {
                        return true;
                    }

                    // Tries every split point from the current one through the end of the value;
                    // av can equal v.Length so % can match an empty run.
                    for (int av = vi; av <= v.Length; av++)
                    {
                        if (Match(p, pi + 1, v, av))
                        {
                            return true;
                        }
                    }

                    return false;
                default:
                    if (vi >= v.Length || v[vi] != t.Weight)
                    {
                        return false;
                    }

                    vi++;
                    break;
            }
        }

        // The pattern must use up the whole value; "a_" does not match "abc".
        return vi == v.Length;
    }

    private sealed class Comparer : IEqualityComparer<string>, IComparer<string>
    {
        public bool Equals(string? x, string? y) => AreEqual(x!, y!);

        /// <summary>
        /// Hashes the sort key, so strings that compare equal (differing only in case, accent or
        /// trailing spaces) get the same hash.
        /// </summary>
        public int GetHashCode(string obj) => SortKey(obj).GetHashCode(StringComparison.Ordinal);

        public int Compare(string? x, string? y) => GeneralCiCollation.Compare(x!, y!);
    }
}
