using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace Intel_ME_Critical_FW_Update
{
    /// <summary>
    /// Reads the raw SMBIOS table through WMI and keeps the strings the main window checks.
    /// Every string stays "" when the table, the structure or the string is absent.
    /// </summary>
    public class EX_SMBIOSData
    {
        public SMBIOS_TYPE_2 _SMBIOS_TYPE_2 = new SMBIOS_TYPE_2();
        public SMBIOS_TYPE_8F _SMBIOS_TYPE_8F = new SMBIOS_TYPE_8F();

        /// <summary>
        /// Baseboard information. Manufacturer is the string whose number is the byte at offset 04h.
        /// </summary>
        public class SMBIOS_TYPE_2
        {
            public string Manufacturer = "";
        }

        /// <summary>
        /// OEM structure 0x8F. Its first string holds the ME firmware version, for example
        /// "MEFW-16.1.25.1932".
        /// </summary>
        public class SMBIOS_TYPE_8F
        {
            public string MEFW = "";
        }

        /// <summary>
        /// With bThrow false a failed query is swallowed and the strings stay empty.
        /// </summary>
        public void QueryRAWBIOSData(bool bThrow)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT SMBiosData FROM MSSmBios_RawSMBiosTables"))
                {
                    foreach (ManagementBaseObject obj in searcher.Get())
                    {
                        ParseRAWBIOSData((byte[])obj["SMBiosData"]);
                        break;
                    }
                }
            }
            catch
            {
                if (bThrow)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Each structure is a 4-byte header (type, length, handle), a formatted area of length
        /// bytes counted from the header's start, then NUL-terminated strings ended by one more NUL.
        /// The walk stops at type 127 or at the end of the data.
        /// </summary>
        internal void ParseRAWBIOSData(byte[] data)
        {
            int offset = 0;
            while (data != null && offset + 4 <= data.Length && data[offset] != 127)
            {
                int type = data[offset];
                int length = data[offset + 1];
                List<string> strings = new List<string>();
                int pos = offset + length;
                while (pos < data.Length && data[pos] != 0)
                {
                    int end = Array.IndexOf(data, (byte)0, pos);
                    if (end < 0)
                    {
                        end = data.Length;
                    }
                    strings.Add(Encoding.ASCII.GetString(data, pos, end - pos));
                    pos = end + 1;
                }
                // The set ends with one more NUL; an empty set is two NULs.
                pos += strings.Count == 0 ? 2 : 1;

                if (type == 2 && length > 4)
                {
                    _SMBIOS_TYPE_2.Manufacturer = GetString(strings, data[offset + 4]);
                }
                else if (type == 0x8F)
                {
                    _SMBIOS_TYPE_8F.MEFW = GetString(strings, 1);
                }
                offset = pos;
            }
        }

        /// <summary>
        /// String numbers count from 1; 0 means the structure has no such string.
        /// </summary>
        private static string GetString(List<string> strings, int number)
        {
            return number > 0 && number <= strings.Count ? strings[number - 1] : "";
        }
    }
}
