/*
 * Reads and writes named settings in the INI file "baxi.ini", found relative to the working
 * directory, with each name mapped to a fixed section by GetSection. The file is parsed on first
 * use of the settings property and then cached, so Get and Set work on the in-memory copy. Changes
 * reach disk only through Save, and Close drops the cache so the next access rereads the file.
 */
using System.CodeDom;
using System.Configuration;
using IniParser;
using IniParser.Model;
using IniParser.Parser;

namespace DraveNex.Controllers
{
    public class BaxiSettings
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BaxiSettings));
        
        private static readonly string ConfigFile = "baxi.ini";

        private FileIniDataParser _iniParser;
        /// <summary>
        /// Null until first read and again after Close, which is what forces a reread.
        /// </summary>
        private IniData _iniData;

        private IniData settings
        {
            get
            {
                if (_iniData is null)
                {
                    // Lines starting with '#' are comments, '=' is written without surrounding
                    // spaces, and malformed lines are skipped rather than raising errors.
                    _iniParser = new FileIniDataParser(new IniDataParser(new IniParser.Model.Configuration.IniParserConfiguration()
                    {
                        CommentString = "#",
                        AssigmentSpacer = "",
                        SkipInvalidLines = true,
                        ThrowExceptionsOnError = false
                    }));
                    _iniData = _iniParser.ReadFile(ConfigFile);
                }
                return _iniData;
            }
        }

        public string Get(string name)
        {
            return settings[GetSection(name)][name];
        }

        public void Set(string name, string value)
        {
            // Reads the old value before the assignment below so the log shows both values.
            log.Info($"Setting Change {name}={settings[GetSection(name)][name]} -> {value}");
            switch (name)
            {
                case "SocketListener":
                    // Only the exact text "True" becomes "1"; any other value, including "true",
                    // becomes "0".
                    value = value == "True" ? "1" : "0";
                    break;

                case "ComPort":
                    // An empty string becomes "0"; any other value is stored unchanged.
                    value = value == "" ? "0" : value;
                    break;

                case "DeviceString":
                    // Wraps the value in double quotes, so abc is stored as "abc"; quotes already
                    // inside are not escaped.
                    value = "\"" + value + "\"";
                    break;

                default:
                    break;
            }

            settings[GetSection(name)][name] = value;
            
        }

        public void Save()
        {
            // When no parser exists, as after Close or before any read, the null-conditional call
            // writes nothing.
            _iniParser?.WriteFile(ConfigFile, settings);
        }

        public void Close()
        {
            _iniData = null;
            _iniParser = null;
        }

        private string GetSection(string name)
        {
            // Any name not listed below, including unknown ones, falls into the BAXI section.
            var section = "BAXI";
            switch (name)
            {
                case "SocketListener":
                case "SocketListenerPort":
                    section = "TCPIPSERVER";
                    break;
                case "ComPort":
                case "DeviceString":
                    section = "TERMINAL";
                    break;
            }
            return section;
        }
    }
}
