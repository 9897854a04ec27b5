/*
 * Chooses the matcher class for a regular expression by scanning the pattern text for a named
 * capture group written as (?<name>, without parsing any other syntax. A pattern with such a group
 * gets a CapturingRegexMatcher and any other pattern gets a NoCapturingRegexMatcher. A null or
 * empty pattern, or any exception thrown while building the matcher, yields null.
 */
using System;

using LorriVo.Common;
using LorriVo.Windows.Scheduling.Utils;

namespace LorriVo.Windows.Scheduling.Helpers
{
    internal static class RegexMatcherHelper
    {
        public static IRegexMatcher CreateMatcher(string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return null;
            }
            IRegexMatcher matcher;
            try
            {
                string matchStr = "(?<";
                int idx = pattern.IndexOf('(');
                int length = pattern.Length;
                bool hasNamedGroup = false;
                while (!hasNamedGroup && idx >= 0 && idx < length)
                {
                    idx++;
                    bool isNotAvailableGroup = true;
                    // Checks that the two characters after '(' are "?<", advancing idx as it goes;
                    // on a mismatch or at the end of the pattern, the search jumps to the next '('
                    // from idx.
                    for (int i = 1, count = matchStr.Length; i < count && idx < length; i++, idx++)
                    {
                        char cchar = pattern[idx];
                        if (cchar != matchStr[i])
                        {
                            break;
                        }
                        if (i == count - 1)
                        {
                            isNotAvailableGroup = false;
                        }
                    }
                    if (isNotAvailableGroup)
                    {
                        idx = pattern.IndexOf('(', idx);
                        continue;
                    }
                    // The name needs at least one character from 0-9, 'A' through 'z' or '_' and
                    // then a closing '>'. "(?<user>" counts, while "(?<=" and "(?<!" stop at the
                    // symbol and "(?<>" has no name, so lookbehinds and empty names do not count.
                    int elemCount = 0;
                    for (; idx < length; idx++)
                    {
                        char cchar = pattern[idx];
                        if (cchar == '>')
                        {
                            if (elemCount > 0)
                            {
                                hasNamedGroup = true;
                            }
                            break;
                        }
                        if ((cchar < '0' || cchar > '9') &&
                            (cchar < 'A' || cchar > 'z') &&
                            cchar != '_')
                        {
                            break;
                        }
                        elemCount++;
                    }
                }
                if (hasNamedGroup)
                {
                    matcher = new CapturingRegexMatcher(pattern);
                }
                else
                {
                    matcher = new NoCapturingRegexMatcher(pattern);
                }
            }
            catch (Exception)
            {
                matcher = null;
            }
            return matcher;
        }
    }
}
