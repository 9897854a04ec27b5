/*
 * Reads .properties text into two parallel structures: an ordered list of line slots, where blank
 * and comment lines keep their raw text and each key has one slot, and a dictionary of each key's
 * current value. The indexer, Keys, Load and Write all work on these two under the base class's
 * SyncLock, and the setter calls MarkChanged so that a later Save writes the file. Write adds any
 * missing descriptor defaults, then rebuilds the text: comment lines come back verbatim, but every
 * key line is regenerated as key=value, so its original separator, spacing and escapes are not
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LorriVo.Core.Property
{
    /// <summary>
    /// A Java .properties file (server.properties): key=value lines; comments and the order of the
    /// lines are kept when it is written back. Setting a key to null removes it.
    /// </summary>
    public sealed class JavaPropertyFile : PropertyFile
    {
        /// <summary>
        /// Output order of the file; a null Key marks a raw line written back as is, while a key
        /// slot carries an empty Line because its text is rebuilt from _values on Write.
        /// </summary>
        private List<(string? Key, string Line)> _lines = new List<(string?, string)>();
        private Dictionary<string, string> _values = new Dictionary<string, string>();

        public JavaPropertyFile(string path) : base(path)
        {
        }

        /// <summary>
        /// Gives null for a missing key.
        /// </summary>
        public string? this[string key]
        {
            get
            {
                lock (SyncLock)
                    return _values.TryGetValue(key, out string? value) ? value : null;
            }
            set
            {
                lock (SyncLock)
                {
                    if (value is null)
                    {
                        // Removing an absent key changes nothing and does not mark the file
                        // changed.
                        if (_values.Remove(key))
                        {
                            _lines.RemoveAll(line => line.Key == key);
                            MarkChanged();
                        }
                        return;
                    }
                    // Writing the same value again skips MarkChanged, so Save(false) still skips
                    // the write.
                    if (_values.TryGetValue(key, out string? old) && old == value)
                        return;
                    // A new key gets a slot at the end of the file; an existing key keeps its
                    // place.
                    if (!_values.ContainsKey(key))
                        _lines.Add((key, string.Empty));
                    _values[key] = value;
                    MarkChanged();
                }
            }
        }

        public IEnumerable<string> Keys
        {
            get
            {
                // Returns a copy so the caller can enumerate it after the lock is released.
                lock (SyncLock)
                    return new List<string>(_values.Keys);
            }
        }

        protected override void Load(string? text)
        {
            var lines = new List<(string?, string)>();
            var values = new Dictionary<string, string>();
            if (text is not null)
            {
                // CRLF and lone CR both become LF before splitting, so text ending in a newline
                // yields an empty last element.
                string[] rawLines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                for (int i = 0; i < rawLines.Length; i++)
                {
                    string line = rawLines[i];
                    string trimmed = line.TrimStart(' ', '\t', '\f');
                    if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == '!')
                    {
                        // The empty element after a final newline is dropped, e.g. "a=1\n" splits
                        // to ["a=1", ""] and keeps only one slot, so each load and write cycle
                        // does not add a blank line.
                        if (i < rawLines.Length - 1 || line.Length > 0)
                            lines.Add((null, line));
                        continue;
                    }
                    // A line ending in an odd number of backslashes goes on in the next one.
                    StringBuilder logical = new StringBuilder(trimmed);
                    // Each continuation drops the trailing backslash and appends the next raw line
                    // without its leading whitespace, e.g. "a=1\" followed by "  2" gives "a=12";
                    // "a=x\\" ends in two backslashes, an escaped backslash, and does not
                    // continue.
                    while (EndsWithContinuation(logical) && i + 1 < rawLines.Length)
                    {
                        logical.Length--;
                        logical.Append(rawLines[++i].TrimStart(' ', '\t', '\f'));
                    }
                    (string key, string value) = Split(logical.ToString());
                    // For a duplicate key the later value wins but the first slot keeps its
                    // position.
                    if (!values.ContainsKey(key))
                        lines.Add((key, string.Empty));
                    values[key] = value;
                }
            }
            _lines = lines;
            _values = values;
        }

        private static bool EndsWithContinuation(StringBuilder line)
        {
            int count = 0;
            for (int i = line.Length - 1; i >= 0 && line[i] == '\\'; i--)
                count++;
            return (count & 1) == 1;
        }

        /// <summary>
        /// The key ends at the first unescaped '=', ':' or whitespace; then whitespace, at most one
        /// separator and more whitespace are skipped. For "a b = c" the key is "a" and the value
        /// "c"; for "a\=b=c" the key is "a=b" and the value "c".
        /// </summary>
        private static (string, string) Split(string line)
        {
            int i = 0;
            StringBuilder key = new StringBuilder();
            for (; i < line.Length; i++)
            {
                char c = line[i];
                // A backslash as the last character is taken literally, since no character follows
                // to escape.
                if (c == '\\' && i + 1 < line.Length)
                {
                    i = Unescape(line, i, key);
                    continue;
                }
                if (c == '=' || c == ':' || c == ' ' || c == '\t' || c == '\f')
                    break;
                key.Append(c);
            }
            while (i < line.Length && (line[i] == ' ' || line[i] == '\t' || line[i] == '\f'))
                i++;
            if (i < line.Length && (line[i] == '=' || line[i] == ':'))
                i++;
            while (i < line.Length && (line[i] == ' ' || line[i] == '\t' || line[i] == '\f'))
                i++;
            StringBuilder value = new StringBuilder();
            for (; i < line.Length; i++)
            {
                if (line[i] == '\\' && i + 1 < line.Length)
                    i = Unescape(line, i, value);
                else
                    value.Append(line[i]);
            }
            return (key.ToString(), value.ToString());
        }

        /// <summary>Reads the escape at <paramref name="index"/> into <paramref name="output"/> and
        /// gives the index of its last character.</summary>
        private static int Unescape(string line, int index, StringBuilder output)
        {
            char next = line[index + 1];
            switch (next)
            {
                case 't': output.Append('\t'); return index + 1;
                case 'n': output.Append('\n'); return index + 1;
                case 'r': output.Append('\r'); return index + 1;
                case 'f': output.Append('\f'); return index + 1;
                case 'u' when index + 5 < line.Length && ushort.TryParse(line.Substring(index + 2, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort code):
                    output.Append((char)code);
                    return index + 5;
                default:
                    output.Append(next);
                    return index + 1;
            }
        }

        private static string Escape(string text, bool isKey)
        {
            StringBuilder builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case '\\': builder.Append("\\\\"); break;
                    case '\t': builder.Append("\\t"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '=':
                    case ':':
                    case '#':
                    case '!':
                        if (isKey)
                            builder.Append('\\');
                        builder.Append(c);
                        break;
                    case ' ':
                        // An unescaped leading space in a value would be skipped by Split's
                        // whitespace skip on the next load.
                        if (isKey || i == 0)
                            builder.Append('\\');
                        builder.Append(c);
                        break;
                    default:
                        if (c < 0x20 || c > 0x7e)
                            builder.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                        else
                            builder.Append(c);
                        break;
                }
            }
            return builder.ToString();
        }

        protected override string Write()
        {
            // Defaults are written only for keys that are absent; they go into _values and _lines
            // without MarkChanged and stay there after the write.
            IPropertyFileDescriptor? descriptor = Descriptor;
            if (descriptor is not null)
            {
                foreach ((string key, string value) in descriptor.GetDefaultProperties())
                {
                    if (!_values.ContainsKey(key))
                    {
                        _values[key] = value;
                        _lines.Add((key, string.Empty));
                    }
                }
            }
            StringBuilder builder = new StringBuilder();
            // Every line, the last included, ends with LF whatever line endings the file had when
            // read.
            foreach ((string? key, string line) in _lines)
            {
                if (key is null)
                    builder.Append(line);
                else
                    builder.Append(Escape(key, true)).Append('=').Append(Escape(_values[key], false));
                builder.Append('\n');
            }
            return builder.ToString();
        }
    }
}
