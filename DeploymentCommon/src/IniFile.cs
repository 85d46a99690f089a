/*
 * Reads and writes one Windows INI file through the kernel32 profile functions, at the path given
 * to the constructor. GetString grows its buffer until the value fits, and the bool, section and
 * key helpers are built on it. When the section or key name is null, the API returns a list of
 * names separated by null characters, which is split into an array.
 */
using System;
using System.Runtime.InteropServices;

namespace DeploymentCommon
{
    public class IniFile
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern uint GetPrivateProfileString(string lpSectionName, string lpKeyName, string lpDefault, char[] lpReturnedString, uint nSize, string lpFileName);

        [DllImport("kernel32.dll")]
        static extern uint WritePrivateProfileString(string lpSectionName, string lpKeyName, string lpString, string lpFileName);

        [DllImport("kernel32.dll")]
        static extern uint WritePrivateProfileSection(string lpSectionName, string lpString, string lpFileName);

        /// <summary>
        /// Used as a count of characters, not bytes, as the ceiling for GetString's buffer growth.
        /// </summary>
        const int c_bMaxKeyValueSize = 32 * 1024;   // 32 KByte

        string m_iniFilePath;

        public IniFile(string iniFilePath)
        {
            m_iniFilePath = iniFilePath;
        }

        public int MaxKeyValueSize
        {
            get { return c_bMaxKeyValueSize - 2; }
        }

        /// <summary>
        /// The buffer starts at 512 characters and doubles up to 32768. A result that reaches the
        /// truncation mark may be cut off, so the read is retried with a larger buffer, and past
        /// 32768 it throws. A count of zero, which covers both a missing key and an empty value,
        /// returns null.
        /// </summary>
        public string GetString(string sectionName, string keyName)
        {
            int nBufSizeChars = 512;
            int nCutCount = (sectionName == null || keyName == null) ? 2 : 1;   // a cut list comes back as nSize - 2, a cut value as nSize - 1
            char[] lpReturnedValue;
            uint nReadCount;

            do
            {
                lpReturnedValue = new char[nBufSizeChars];

                nReadCount = GetPrivateProfileString(sectionName, keyName, "", lpReturnedValue, (uint)lpReturnedValue.Length, m_iniFilePath);
                if (nReadCount == 0)
                {
                    return null;
                }

                nBufSizeChars *= 2;
            } while (nReadCount == lpReturnedValue.Length - nCutCount &&    // odd, but nRet == nSize - nCutCount means buffer may be too small.
                        nBufSizeChars <= c_bMaxKeyValueSize);

            if (nReadCount == lpReturnedValue.Length - nCutCount)           // odd, but nRet == nSize - nCutCount means buffer might be too small.  our buffer won't grow any more.
            {
                throw (new OutOfMemoryException(string.Format("Ini value too large: [{0}], [{1}]", sectionName, keyName)));
            }

            // Only the returned count is copied, so a list keeps its inner null separators but not
            // its final terminators.
            char[] savedValue = new char[nReadCount];
            Array.Copy(lpReturnedValue, savedValue, nReadCount);
            string retString = new string(savedValue);

            if (retString.Length == 0)
            {
                return null;
            }

            return retString;
        }

        public bool SetString(string sectionName, string keyName, string value)
        {
            // A nonzero return means the API succeeded. A null keyName removes the whole section,
            // and a null value removes the key.
            uint retValue = WritePrivateProfileString(sectionName, keyName, value, m_iniFilePath);
            if (retValue != 0)
            {
                return true;
            }

            return false;
        }

        public bool GetBool(string sectionName, string keyName)
        {
            return GetBool(sectionName, keyName, false);
        }


        /// <summary>
        /// Only "true" in any case, or "1", gives true; any other text, "false" included, returns
        /// defaultValue.
        /// </summary>
        public bool GetBool(string sectionName, string keyName, bool defaultValue)
        {
            string value = GetString(sectionName, keyName);

            if (value != null && (value.Equals("true", StringComparison.InvariantCultureIgnoreCase) || value.Equals("1", StringComparison.InvariantCultureIgnoreCase)))
            {
                return true;
            }
            else
            {
                return defaultValue;
            }
        }

        public string[] GetSections()
        {
            string sections = GetString(null, null);
            if (sections == null)
            {
                return new string[0];
            }
            return sections.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string[] GetSectionKeys(string section)
        {
            string keys = GetString(section, null);
            if (keys == null)
            {
                return new string[0];
            }
            return keys.Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public bool KeyExists(string section, string key)
        {
            string[] keys = GetSectionKeys(section);
            foreach (string sectionKey in keys)
            {
                // Compares ignoring case, as INI key lookup does; key must not be null.
                if (key.Equals(sectionKey, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public void DeleteSectionKeys(string section)
        {
            // An empty string as the new section contents removes all of the section's keys.
            WritePrivateProfileSection(section, "", m_iniFilePath);
        }
    }
}
