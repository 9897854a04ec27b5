/*
 * Filters messages with a main regular expression plus an ordered list of extra filters, each
 * pairing a target key with a matcher; a message passes only when all of them match.
 * DoMessageCheck shares a lazily built dictionary with the matchers through ref arguments and
 * checks extra filters against its values. On success it copies that dictionary into the runtime
 * object as capture_ properties. Settings persist as main_filter and numbered extra_filter_N
 * entries, and are edited as newline-separated target:pattern text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using LorriVo.Common;
using LorriVo.Common.Extensions;
using LorriVo.Common.Threading;
using LorriVo.Windows.Scheduling.Utils;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Common.Text;

namespace LorriVo.Windows.Scheduling.Tasks
{
    internal sealed class MessageFilterScheduledTask : ScheduledTask<MessageFilterScheduledTask>, IBuiltinScheduledTask
    {
        static MessageFilterScheduledTask()
        {
            // Stored in the static TypeId of ScheduledTask<MessageFilterScheduledTask> and written
            // after !type= in this task's files.
            TypeId = "message_filter";
        }

        private IRegexMatcher _mainFilter;
        /// <summary>
        /// Entries may be default or hold a null matcher; such incomplete entries are left out of
        /// FilterCount and out of saving, but they fail DoMessageCheck.
        /// </summary>
        private RegexFilter[] _extraFilter;
        public BuiltinScheduledTaskType GetBuiltinTaskType()
            => BuiltinScheduledTaskType.MessageFilter;
        /// <summary>
        /// Counts complete extra filters plus one for the main filter: three extras with one null
        /// matcher give 3 - 1 + 1 = 3, and no extras give 1.
        /// </summary>
        public int FilterCount
        {
            get
            {
                RegexFilter[] filterArray = _extraFilter;
                int count = filterArray.Length;
                if (count <= 0)
                {
                    return 1;
                }
                int nullCount = 0;
                for (int i = 0; i < count; i++)
                {
                    filterArray[i].Unwrap(out string filterTarget, out IRegexMatcher filterMatcher);
                    if (filterMatcher == null || string.IsNullOrEmpty(filterTarget))
                    {
                        nullCount++;
                    }
                }
                return count - nullCount + 1;
            }
        }
        public string MainFilterPattern
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                IRegexMatcher regex = _mainFilter;
                if (regex is null)
                {
                    return string.Empty;
                }
                return regex.Pattern;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // CreateMatcher gives null for empty or unbuildable text, so such a value clears
                // the main filter, which then reads back as an empty string.
                _mainFilter = RegexMatcherHelper.CreateMatcher(value);
            }
        }
        public string ExtraFilterPatterns
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => GetFilterPatterns(_extraFilter);
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set => _extraFilter = GetFilterArrayFromPatterns(value);
        }

        protected override bool LoadInternal(Dictionary<string, string> dict)
        {
            // A missing or unbuildable main_filter fails the load and leaves every field as it
            // was.
            if (!dict.TryGetValue("main_filter", out string mainFilterString))
            {
                return false;
            }
            IRegexMatcher regex = RegexMatcherHelper.CreateMatcher(mainFilterString);
            if (regex is null)
            {
                return false;
            }
            _mainFilter = regex;
            List<RegexFilter> extraFilterList = new List<RegexFilter>();
            // Reads extra_filter_1, extra_filter_2 and so on until a key is missing or empty, or a
            // value has no ':' after its first character; any later numbers are ignored. The split
            // is at the first colon, so "message:^a:b" gives target "message" and pattern "^a:b".
            // A pattern that fails to build is still kept, with a null matcher.
            for (int i = 1; dict.TryGetValue("extra_filter_" + i, out string filterString) && !string.IsNullOrEmpty(filterString); i++)
            {
                int idx = filterString.IndexOf(':');
                if (idx <= 0)
                {
                    break;
                }
                string target = filterString.Substring(0, idx);
                regex = RegexMatcherHelper.CreateMatcher(filterString.Substring(idx + 1));
                extraFilterList.Add(new RegexFilter(target, regex));
            }
            _extraFilter = extraFilterList.Count != 0 ? extraFilterList.ToArray() : Array.Empty<RegexFilter>();
            return true;
        }
        protected override void SaveInternal(Dictionary<string, string> dict)
        {
            dict["main_filter"] = MainFilterPattern;
            RegexFilter[] extraFilterArray = _extraFilter;
            // Only complete entries get numbers, so [valid, incomplete, valid] is saved as
            // extra_filter_1 and extra_filter_2 and reloads with no gap.
            int savedCount = 0;
            for (int i = 0, count = extraFilterArray.Length; i < count; i++)
            {
                extraFilterArray[i].Unwrap(out string target, out IRegexMatcher matcher);
                if (matcher is null || string.IsNullOrEmpty(target))
                {
                    continue;
                }
                dict["extra_filter_" + (++savedCount)] = target + ":" + matcher.Pattern;
            }
        }
        protected override void CopyToInternal(MessageFilterScheduledTask task)
        {
            base.CopyToInternal(task);
            // The matchers and the extra filter array are shared by reference; the setters and
            // LoadInternal assign new arrays rather than editing this one.
            task._mainFilter = _mainFilter;
            task._extraFilter = _extraFilter;
        }
        public bool DoMessageCheck(ServerRuntimeObject obj, string message)
        {
            IRegexMatcher filter = _mainFilter;
            if (filter is null)
            {
                return false;
            }
            // The dictionary is built only on first use, with the raw message under key "message".
            // Matchers receive it by ref, so any keys they add are seen by later filters and by
            // the capture step.
            LazyTinyRef<Dictionary<string, string>> dict = new LazyTinyRef<Dictionary<string, string>>(() =>
            {
                Dictionary<string, string> result = new Dictionary<string, string>
                {
                    { "message", message }
                };
                return result;
            });
            if (!filter.IsMatch(ref dict, message))
            {
                return false;
            }
            RegexFilter[] extraFilterArray = _extraFilter;
            for (int i = 0, count = extraFilterArray.Length; i < count; i++)
            {
                extraFilterArray[i].Unwrap(out string target, out IRegexMatcher matcher);
                if (matcher is null || string.IsNullOrEmpty(target))
                {
                    return false;
                }
                // Before any dictionary exists, only the target "message" can pass, and it is
                // matched against the raw message. Once the dictionary exists, the target must be
                // one of its keys with a non-null value, and that value is matched.
                if (dict.GetValueDirectly() is null)
                {
                    if (!target.Equals("message") || !matcher.IsMatch(ref dict, message))
                    {
                        return false;
                    }
                    continue;
                }
                if (!dict.GetValueDirectly().TryGetValue(target, out string str) || str is null)
                {
                    return false;
                }
                if (!matcher.IsMatch(ref dict, str))
                {
                    return false;
                }
            }
            // Each dictionary entry becomes a runtime property named capture_ plus its key.
            // Without a dictionary, only capture_message is set, holding the raw message.
            Dictionary<string, string> dictValue = dict.GetValueDirectly();
            if (dictValue is null)
            {
                obj.SetRuntimeProperty("capture_message", message);
            }
            else
            {
                foreach (KeyValuePair<string, string> pair in dictValue)
                {
                    string key = pair.Key, value = pair.Value;
                    obj.SetRuntimeProperty("capture_" + key, value);
                }
            }
            return true;

        }
        /// <summary>
        /// Joins entries as target:pattern lines separated by '\n', with none after the last entry.
        /// Incomplete entries still get their separator, so [("message","a"), default,
        /// ("user","b")] gives "message:a\n\nuser:b" and the line count matches the array length.
        /// The builder starts on a 2048-char stack buffer.
        /// </summary>
        private unsafe string GetFilterPatterns(RegexFilter[] filters)
        {
            const int BufferSize = 2048;

            if (filters is null)
            {
                return string.Empty;
            }
            int length = filters.Length;
            if (length <= 0)
            {
                return string.Empty;
            }
            StringBuilderTiny builder = new StringBuilderTiny();

            char* charBuffer = stackalloc char[BufferSize];
            builder.SetStartPointer(charBuffer, BufferSize);

            int i = 0;
            for (int lessLength = length - 1; i < lessLength; i++)
            {
                filters[i].Unwrap(out string target, out IRegexMatcher matcher);
                if (!(matcher is null) && !string.IsNullOrEmpty(target))
                {
                    builder.Append(target);
                    builder.Append(':');
                    builder.Append(matcher.Pattern);
                }
                builder.Append('\n');
            }
            {
                filters[i].Unwrap(out string target, out IRegexMatcher matcher);
                if (!(matcher is null) && !string.IsNullOrEmpty(target))
                {
                    builder.Append(target);
                    builder.Append(':');
                    builder.Append(matcher.Pattern);
                }
            }
            string result = builder.ToString();
            builder.Dispose();
            return result;
        }
        private static RegexFilter[] GetFilterArrayFromPatterns(string patterns)
        {
            if (string.IsNullOrEmpty(patterns))
            {
                return Array.Empty<RegexFilter>();
            }
            // Every line, empty ones included, fills one slot, so positions stay aligned with the
            // text that GetFilterPatterns produces.
            string[] patternGroup = patterns.Split('\n');
            int length = patternGroup.Length;
            RegexFilter[] resultArray = new RegexFilter[length];
            for (int i = 0; i < length; i++)
            {
                string part = patternGroup[i];
                int idx = part.IndexOf(':');
                if (idx <= 0)
                {
                    resultArray[i] = default(RegexFilter);
                    continue;
                }
                string target = part.Substring(0, idx);
                IRegexMatcher regex = RegexMatcherHelper.CreateMatcher(part.Substring(idx + 1));
                resultArray[i] = new RegexFilter(target, regex);
            }
            return resultArray;
        }

        /// <summary>
        /// Pairs a lookup key with its matcher; the default value has both fields null, which the
        /// checks in this class treat as an incomplete entry.
        /// </summary>
        private readonly struct RegexFilter
        {
            private readonly string _filterTarget;
            private readonly IRegexMatcher _filterMatcher;

            public string FilterTarget
            {
                get
                {
                    return _filterTarget;
                }
            }
            public IRegexMatcher FilterMatcher
            {
                get
                {
                    return _filterMatcher;
                }
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public RegexFilter(string target, IRegexMatcher matcher)
            {
                _filterTarget = target;
                _filterMatcher = matcher;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Unwrap(out string filterTarget, out IRegexMatcher filterMatcher)
            {
                filterTarget = _filterTarget;
                filterMatcher = _filterMatcher;
            }
        }
    }
}
