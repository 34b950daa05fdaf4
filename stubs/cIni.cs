// Stand-in for aejw's cIni: reads INI sections in managed code, in place of kernel32's profile-string calls.
using System;
using System.Collections;
using System.IO;

namespace aejw
{
    public class cIni
    {
        private string m_strIniFilename;

        public cIni(string iniFilename)
        {
            m_strIniFilename = iniFilename;
        }

        public void ReadTotalSection(string section, ref Hashtable table)
        {
            ReadSection(section, table, true);
        }

        public void ReadTotalSectionSpecialChar(string section, ref Hashtable table)
        {
            ReadSection(section, table, false);
        }

        // every key=value line of [section] into the table, the value as int or as string
        private void ReadSection(string section, Hashtable table, bool bIntValue)
        {
            if (!File.Exists(m_strIniFilename))
            {
                return;
            }
            bool bInSection = false;
            foreach (string strRawLine in File.ReadAllLines(m_strIniFilename))
            {
                string strLine = strRawLine.Trim();
                if (strLine.Length == 0 || strLine.StartsWith(";"))
                {
                    continue;
                }
                if (strLine.StartsWith("[") && strLine.EndsWith("]"))
                {
                    string strSection = strLine.Substring(1, strLine.Length - 2).Trim();
                    bInSection = string.Equals(strSection, section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int nEqual = strLine.IndexOf('=');
                if (!bInSection || nEqual < 0)
                {
                    continue;
                }
                string strKey = strLine.Substring(0, nEqual).Trim();
                string strValue = strLine.Substring(nEqual + 1).Trim();
                table[strKey] = bIntValue ? (object)int.Parse(strValue) : strValue;
            }
        }
    }
}
