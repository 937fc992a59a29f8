/*
 * Reads and writes settings in a Windows INI file through the kernel32 private-profile functions,
 * turning stored text into typed values. Every typed getter calls getString, which returns the
 * caller's default when the entry is missing or empty, or else cuts the text at the first '#' and
 * trims it; the getter then parses that text and falls back to its default if parsing fails.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Globalization;
namespace Ini
{
    public class IniFile
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section,
            string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section,
                 string key, string def, StringBuilder retVal,
            int size, string filePath);

        /// <summary>
        /// INIPath is the path for the INI file
        /// </summary>
        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void WriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.path);
        }

        public int getInt(string Section, string Key, int Default)
        {
            int result;
            if (int.TryParse(getString(Section, Key, Default.ToString()), out result))
                return result;
            return Default;
        }
        public float getFloat(string Section, string Key, float Default)
        {
            float result;
            // Invariant culture is used both for formatting the default and for parsing, so "1.5"
            // reads the same under any system locale.
            if (float.TryParse(getString(Section, Key, Default.ToString(CultureInfo.InvariantCulture)), NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;
            return Default;
        }

        public string getString(string Section, string key, string Default)
        {
            StringBuilder RetVal = new StringBuilder(255);
            // An empty default makes a missing key leave the buffer empty; values longer than the
            // 255-character buffer come back truncated.
            GetPrivateProfileString(Section, key, "", RetVal, 255, this.path);
            if (string.IsNullOrEmpty(RetVal.ToString()))
            {
                return Default;
            }
            else
            {
                // For example, "42 # max" yields "42", but "#note" yields an empty string rather
                // than Default.
                return RetVal.ToString().Split('#')[0].Trim(); // Simple comments filtering
            }
        }
        public string[] getArray(string Section, string key, char delimiter, string Default)
        {
            string[] retString = getString(Section, key, Default).Split(delimiter);
            return retString;
        }
        public HashSet<string> getHashSet(string Section, string key, char delimiter, string Default)
        {
            HashSet<string> retSet = new HashSet<string>(getArray(Section, key, delimiter, Default));
            return retSet;
        }
        public Keys getKey(string Section, string key, Keys Default)
        {
            Keys result;
            // Enum names such as "F5" parse, and so do numeric strings.
            if (Enum.TryParse(getString(Section, key, Default.ToString()), out result))
                return result;
            return Default;
        }

        public bool getBool(string Section, string key, bool Default)
        {
            try
            {
                int value = 0;
                if (Default == true) value = 1;
                value = getInt(Section, key, value);
                // Only exactly 1 counts as true, so "2" gives false, while "true" fails int
                // parsing and yields Default.
                if (value == 1)
                    return true;
                else
                    return false;
            }
            catch (Exception)
            {
                return Default;
            }

        }
    }
}
