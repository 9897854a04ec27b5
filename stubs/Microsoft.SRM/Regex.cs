// Stand-in for the Microsoft.SRM regex engine, which no package registry serves: a small
// replacement with the members the program calls, handing the matching on to
// System.Text.RegularExpressions.
using System;
using System.Collections.Generic;

namespace Microsoft.SRM
{
    [Flags]
    public enum RegexOptions
    {
        None = 0,
        IgnoreCase = 1,
        Multiline = 2,
        Singleline = 16,
        IgnorePatternWhitespace = 32,
        /// <summary>Asks the original engine for its vectorized matcher; the same matches here.</summary>
        Vectorize = 1 << 16,
    }

    /// <summary>One match: where it starts in the input and how long it is.</summary>
    public readonly struct Match
    {
        public Match(int index, int length)
        {
            Index = index;
            Length = length;
        }

        public int Index { get; }

        public int Length { get; }
    }

    public sealed class Regex
    {
        private const RegexOptions PassedOn = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace;

        private readonly System.Text.RegularExpressions.Regex _regex;

        public Regex(string pattern, RegexOptions options = RegexOptions.None)
        {
            _regex = new System.Text.RegularExpressions.Regex(pattern,
                (System.Text.RegularExpressions.RegexOptions)(options & PassedOn) | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        /// <summary>Whether a match lies in input[startat..endat); an endat of -1 means the end.</summary>
        public bool IsMatch(string input, int startat = 0, int endat = -1)
        {
            int end = endat < 0 ? input.Length : endat;
            return _regex.Match(input, startat, end - startat).Success;
        }

        /// <summary>At most <paramref name="limit"/> matches (0 for all) in input[startat..endat);
        /// an endat of -1 means the end.</summary>
        public List<Match> Matches(string input, int limit = 0, int startat = 0, int endat = -1)
        {
            int end = endat < 0 ? input.Length : endat;
            var result = new List<Match>();
            for (var match = _regex.Match(input, startat, end - startat); match.Success; match = match.NextMatch())
            {
                result.Add(new Match(match.Index, match.Length));
                if (limit > 0 && result.Count >= limit)
                    break;
            }
            return result;
        }
    }
}
