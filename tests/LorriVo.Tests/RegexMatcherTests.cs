/*
 * Tests for RegexMatcherHelper.CreateMatcher: a pattern with a named group gives a capturing
 * matcher that fills a lazily created dictionary, and any other pattern gives a non-capturing
 * matcher. Both kinds must match the whole message, not part of it.
 */
using System.Collections.Generic;
using LorriVo.Common.Threading;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Windows.Scheduling.Utils;
using Xunit;

namespace LorriVo.Tests
{
    public class RegexMatcherTests
    {
        /// <summary>
        /// The dictionary is created only when Value is first read, so GetValueDirectly stays null
        /// if a matcher never stored a capture.
        /// </summary>
        private static LazyTinyRef<Dictionary<string, string>> NewCaptures() => new LazyTinyRef<Dictionary<string, string>>(() => new Dictionary<string, string>());

        [Fact]
        public void NamedGroupsAreCapturedFromAWholeMessage()
        {
            IRegexMatcher matcher = RegexMatcherHelper.CreateMatcher(@"(?<player>\w+) joined the game");
            Assert.IsType<CapturingRegexMatcher>(matcher);
            var captures = NewCaptures();
            Assert.True(matcher.IsMatch(ref captures, "Steve joined the game"));
            Assert.Equal("Steve", captures.Value["player"]);
            var other = NewCaptures();
            // The trailing " twice" makes the match fail, and no dictionary is created.
            Assert.False(matcher.IsMatch(ref other, "Steve joined the game twice"));
            Assert.Null(other.GetValueDirectly());
        }

        [Fact]
        public void PatternsWithoutANamedGroupMatchTheWholeMessageOnly()
        {
            IRegexMatcher matcher = RegexMatcherHelper.CreateMatcher(@"Done \(.*\)!.*");
            Assert.IsType<NoCapturingRegexMatcher>(matcher);
            var captures = NewCaptures();
            Assert.True(matcher.IsMatch(ref captures, "Done (3.2s)! For help, type \"help\""));
            // Text before "Done" also fails, so the match is anchored at the start as well.
            Assert.False(matcher.IsMatch(ref captures, "[Server] Done (3.2s)!"));
            // An unparsable pattern still yields a matcher, one that matches nothing; an empty
            // group name does not count as a named group, and an empty pattern gives null.
            Assert.False(RegexMatcherHelper.CreateMatcher("hi (unclosed").IsMatch(ref captures, "hi (unclosed"));
            Assert.IsType<NoCapturingRegexMatcher>(RegexMatcherHelper.CreateMatcher("(?<>x)(?:y)"));
            Assert.Null(RegexMatcherHelper.CreateMatcher(string.Empty));
        }
    }
}
