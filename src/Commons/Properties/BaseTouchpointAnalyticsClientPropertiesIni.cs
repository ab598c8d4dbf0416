/*
 * Keeps general settings as Name=Value lines in an ini file. Each getter rereads the whole file
 * under a lock and looks its name up without regard to case. Each setter rereads the file, changes
 * one entry and rewrites every line. Boolean settings fall back to their defaults when absent or
 * unparsable, while OptIn keeps null to mean unanswered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// General settings kept as "Name=Value" lines in TouchpointAnalyticsClient.ini in the common
    /// data folder. A missing value reads as its default; OptIn is absent until it is answered.
    /// </summary>
    public static class BaseTouchpointAnalyticsClientPropertiesIni
    {
        /// <summary>
        /// Orders reads and read-modify-write cycles between threads of this process only.
        /// </summary>
        private static readonly object FileLock = new object();

        public static string IniFilePath
        {
            get { return Path.Combine(TouchpointAnalyticsClientConstants.CommonDataFolderPath, "TouchpointAnalyticsClient.ini"); }
        }

        public static bool TransmissionEnabled
        {
            get { return ReadBool("TransmissionEnabled") ?? true; }
            // Stored as bool.ToString(), i.e. "True" or "False". bool.TryParse reads these back
            // regardless of case.
            set { Write("TransmissionEnabled", value.ToString()); }
        }

        public static bool ConfigFileUpdateEnabled
        {
            get { return ReadBool("ConfigFileUpdateEnabled") ?? true; }
            set { Write("ConfigFileUpdateEnabled", value.ToString()); }
        }

        public static string AccountName
        {
            get { return Read("AccountName"); }
            set { Write("AccountName", value); }
        }

        public static bool JsonRetention
        {
            get { return ReadBool("JsonRetention") ?? false; }
            set { Write("JsonRetention", value.ToString()); }
        }

        public static bool? OptIn
        {
            get { return ReadBool("OptIn"); }
            // Setting null removes the line, so the getter returns null again.
            set { Write("OptIn", value?.ToString()); }
        }

        private static bool? ReadBool(string name)
        {
            bool value;
            // A value other than true or false in some casing, such as "yes" or "1", reads as null
            // and so as the property's default.
            return bool.TryParse(Read(name), out value) ? value : (bool?)null;
        }

        private static Dictionary<string, string> ReadAll()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(IniFilePath))
            {
                foreach (var line in File.ReadAllLines(IniFilePath))
                {
                    var separator = line.IndexOf('=');
                    // Requiring separator > 0 skips lines without '=' and lines that start with
                    // it. Only the first '=' splits, so "A=b=c" gives A the value "b=c".
                    if (separator > 0)
                    {
                        // A later line with the same name, in any casing, overwrites an earlier
                        // one. Names and values are trimmed.
                        values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                    }
                }
            }
            return values;
        }

        private static string Read(string name)
        {
            lock (FileLock)
            {
                string value;
                return ReadAll().TryGetValue(name, out value) ? value : null;
            }
        }

        /// <summary>A null value removes the line.</summary>
        private static void Write(string name, string value)
        {
            lock (FileLock)
            {
                var values = ReadAll();
                if (value == null)
                {
                    values.Remove(name);
                }
                else
                {
                    values[name] = value;
                }
                Directory.CreateDirectory(TouchpointAnalyticsClientConstants.CommonDataFolderPath);
                // Only parsed entries are written back, so lines without a name are not kept.
                File.WriteAllLines(IniFilePath, values.Select(pair => pair.Key + "=" + pair.Value));
            }
        }
    }
}
