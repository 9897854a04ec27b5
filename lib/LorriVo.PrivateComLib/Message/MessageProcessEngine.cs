using System;
using System.Text.RegularExpressions;
using LorriVo.Common.Text;

namespace LorriVo.PrivateComLib.Message
{
    /// <summary>
    /// Splits a server's console line into its time, its prefix (for example
    /// "[Server thread/INFO]", which names the level) and its message, for the line forms of the
    /// vanilla, Forge, Paper and Spigot, Bedrock and PowerNukkit servers.
    /// </summary>
    public sealed class MessageProcessEngine
    {
        public readonly struct ProcessedMessage
        {
            public readonly struct MessageTime
            {
                private readonly sbyte _hour;
                private readonly sbyte _minute;
                private readonly sbyte _second;

                public MessageTime(DateTime time) : this(time.Hour, time.Minute, time.Second)
                {
                }

                public MessageTime(int hour, int minute, int second)
                {
                    _hour = (sbyte)(hour + 1);
                    _minute = (sbyte)minute;
                    _second = (sbyte)second;
                }

                public int Hour => _hour - 1;

                public int Minute => _minute;

                public int Second => _second;

                /// <summary>No time was given (the default value).</summary>
                public bool IsEmpty => _hour == 0;
            }

            public ProcessedMessage(MessageTime time, StringBase message, StringBase extra)
            {
                Time = time;
                Message = message;
                Extra = extra;
            }

            public MessageTime Time { get; }

            /// <summary>The message text.</summary>
            public StringBase Message { get; }

            /// <summary>The prefix that names the thread and level.</summary>
            public StringBase Extra { get; }

            /// <summary>The line did not have a known form.</summary>
            public bool IsEmpty => Message is null;
        }

        public static MessageProcessEngine Default { get; } = new MessageProcessEngine();

        private static readonly Regex StyleCodes = new Regex("\u001b\\[[0-9;?]*[A-Za-z]|\u00a7[0-9a-fk-orA-FK-OR]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>Each form gives the groups hour, minute, second, extra and message; "rest" is
        /// the line after its time.</summary>
        private static readonly Regex[] LineForms =
        {
            // vanilla, Paper, Forge before 1.17: [12:34:56] [Server thread/INFO] [minecraft/DedicatedServer]: Done
            new Regex(@"^\[(?<hour>\d{1,2}):(?<minute>\d{2}):(?<second>\d{2})(?:\.\d+)?\] (?<rest>(?<extra>\[[^\]]*\](?: \[[^\]]*\])*): (?<message>.*))$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline),
            // Forge and NeoForge: [20Dec2023 12:34:56.789] [Server thread/INFO] [net.minecraft.server.MinecraftServer/]: Done
            new Regex(@"^\[\d{1,2}[A-Za-z]{3}\d{4} (?<hour>\d{1,2}):(?<minute>\d{2}):(?<second>\d{2})(?:\.\d+)?\] (?<rest>(?<extra>\[[^\]]*\](?: \[[^\]]*\])*): (?<message>.*))$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline),
            // Spigot and older Paper: [12:34:56 INFO]: Done
            new Regex(@"^\[(?<hour>\d{1,2}):(?<minute>\d{2}):(?<second>\d{2}) (?<rest>(?<extra>[A-Za-z]+)\]: (?<message>.*))$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline),
            // Bedrock: [2024-01-01 12:34:56:789 INFO] Server started.
            new Regex(@"^\[\d{4}-\d{2}-\d{2} (?<hour>\d{1,2}):(?<minute>\d{2}):(?<second>\d{2})(?:[:.]\d+)? (?<rest>(?<extra>[A-Za-z]+)\] (?<message>.*))$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline),
            // PowerNukkit: 12:34:56 [INFO] Done (1.2s)!
            new Regex(@"^(?<hour>\d{1,2}):(?<minute>\d{2}):(?<second>\d{2}) (?<rest>\[(?<extra>[A-Za-z]+)\] (?<message>.*))$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline),
        };

        public ProcessedMessage TryProcessMessage(StringBase message) => TryProcessMessage(message.ToString());

        /// <summary>The parts of <paramref name="message"/>, or an empty result when it has none of
        /// the known forms.</summary>
        public ProcessedMessage TryProcessMessage(string message)
        {
            string line = StyleCodes.Replace(message, string.Empty);
            foreach (Regex form in LineForms)
            {
                Match match = form.Match(line);
                if (!match.Success)
                    continue;
                var time = new ProcessedMessage.MessageTime(int.Parse(match.Groups["hour"].Value), int.Parse(match.Groups["minute"].Value), int.Parse(match.Groups["second"].Value));
                if (time.Hour > 23 || time.Minute > 59 || time.Second > 59)
                    continue;
                string text = match.Groups[WTCommonPrivate.CutExtraStringInMessageEngine ? "message" : "rest"].Value;
                return new ProcessedMessage(time, StringBase.Create(text), StringBase.Create(match.Groups["extra"].Value));
            }
            return default;
        }

        /// <summary>The line without its colour codes (ANSI escapes and § codes).</summary>
        public StringBase GetNoStyledMessage(string message) => StringBase.Create(StyleCodes.Replace(message, string.Empty));

        public StringBase GetNoStyledMessage(StringBase message)
        {
            string text = message.ToString();
            string plain = StyleCodes.Replace(text, string.Empty);
            return ReferenceEquals(plain, text) || plain == text ? message : StringBase.Create(plain);
        }
    }
}
