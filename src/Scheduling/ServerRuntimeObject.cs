/*
 * Resolves named runtime properties for one server. Built-in names give the current local time in
 * several formats or details about the server, and any other name reads from a string dictionary
 * filled by SetRuntimeProperty. Names are lowercased with ASCII rules on both read and write, so
 * lookups ignore ASCII case. Clone shares the dictionary copy-on-write: afterwards both objects
 * are marked unmodified, and the next SetRuntimeProperty on either one copies the dictionary
 * before writing.
 */
using System;
using System.Collections.Generic;
using LorriVo.Common.Extensions;
using LorriVo.Core;
using LorriVo.Windows.GUI.Utils;

namespace LorriVo.Windows.Scheduling
{
    internal sealed class ServerRuntimeObject : ICloneable
    {
        private readonly Server _server;
        private Dictionary<string, string> _dict;
        /// <summary>
        /// True when _dict belongs to this object alone and can be written in place. A new object
        /// starts true because its dictionary is fresh.
        /// </summary>
        private bool _modified;

        public Server Server => _server;

        public bool IsModified => _modified;

        public ServerRuntimeObject(Server server)
        {
            _server = server;
            _dict = new Dictionary<string, string>();
            _modified = true;
        }

        private ServerRuntimeObject(ServerRuntimeObject original)
        {
            _server = original._server;
            _dict = original._dict;
            // The clone shares the original's dictionary; the first write by either copies it, so
            // neither affects the other.
            _modified = false;
            // The original is reset too, because it now shares the dictionary and must copy it
            // before its own next write.
            original._modified = false;
        }

        object ICloneable.Clone() => Clone();

        public ServerRuntimeObject Clone() => new ServerRuntimeObject(this);

        public string GetRuntimeProperty(string propertyName)
        {
            propertyName = StringExtensions.ToLowerAscii(propertyName);
            string value;
            switch (propertyName)
            {
                case "now":
                case "now_datetime":
                    // "F", "D" and "T" are the standard full date/time, long date and long time
                    // patterns of the current culture.
                    value = DateTime.Now.ToString("F");
                    break;
                case "now_date":
                    value = DateTime.Now.ToString("D");
                    break;
                case "now_time":
                    value = DateTime.Now.ToString("T");
                    break;
                case "now_year":
                    value = DateTime.Now.Year.ToString();
                    break;
                case "now_month":
                    value = DateTime.Now.Month.ToString();
                    break;
                case "now_day":
                    value = DateTime.Now.Day.ToString();
                    break;
                case "now_hour":
                    value = DateTime.Now.Hour.ToString();
                    break;
                case "now_minute":
                    value = DateTime.Now.Minute.ToString();
                    break;
                case "now_second":
                    value = DateTime.Now.Second.ToString();
                    break;
                case "server_name":
                    value = _server.ServerName;
                    break;
                case "server_software":
                    value = ServerUtils.GetServerSoftwareName(_server);
                    break;
                case "server_version":
                    value = _server.GetReadableVersion();
                    break;
                default:
                    value = null;
                    break;
            }
            // A non-null built-in value takes priority over a stored value of the same name. An
            // unknown name with no stored value gives an empty string, not null.
            if (value != null || _dict.TryGetValue(propertyName, out value))
                return value;
            return string.Empty;
        }

        public void SetRuntimeProperty(string propertyName, string value)
        {
            Dictionary<string, string> dict = _dict;
            // Copies the shared dictionary once, then writes to that copy in place until the next
            // Clone.
            if (!_modified)
            {
                _modified = true;
                dict = new Dictionary<string, string>(dict);
                _dict = dict;
            }
            propertyName = StringExtensions.ToLowerAscii(propertyName);
            dict[propertyName] = value;
        }
    }
}
