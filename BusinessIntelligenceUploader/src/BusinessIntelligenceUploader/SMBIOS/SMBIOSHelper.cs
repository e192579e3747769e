/*
 * Reads the raw SMBIOS table once through WMI, splits it into one byte array per structure, and
 * reports a byte taken from the first structure whose type byte is 0x03. Context gives a single
 * lazily built instance. GetSMBIOSTableDeviceType calls GetSmbiosTable on first use and caches the
 * outcome in _canRead, so a failed read is tried again on the next call, while a successful one is
 * never repeated.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management;

namespace BusinessIntelligenceUploader.SMBIOS
{
    /// <summary>
    /// Helper to fetch SMBIOS information
    /// </summary>
    public class SMBIOSHelper
    {
        private bool _canRead;
        private List<byte[]> _table;

        private SMBIOSHelper()
        {
            this._canRead = false;
            this._table = new List<byte[]>();
            // _devType is static but is reset here; Lazy runs this constructor only once.
            SMBIOSHelper._devType = 0; // default
        }

        private static Lazy<SMBIOSHelper> LazyInstance = new Lazy<SMBIOSHelper>(() => { return new SMBIOSHelper(); });
        public static SMBIOSHelper Context
        {
            get
            {
                return LazyInstance.Value;
            }
        }

        private static byte _devType;
        /// <summary>
        /// Returns 0 when reading failed, when the table has no 0x03 structure, or when that
        /// structure has five bytes or fewer. Only the first matching structure is used.
        /// </summary>
        public byte GetSMBIOSTableDeviceType()
        {
            if (_canRead)
                return _devType;

            if(GetSmbiosTable())
            {
                _devType = 0;
                var readOnlyList = this._table.AsReadOnly();
                if(readOnlyList != null)
                {
                    foreach (var item in readOnlyList)
                    {
                        if (item[0] != 0x03) continue;
                        if (item.Length > 5)
                        {
                            _devType = item[0x05];
                        }
                        break;
                    }
                }
            }

            return _devType;
        }

        private bool GetSmbiosTable()
        {
            // Structure: https://technet.microsoft.com/en-us/library/dd744294.aspx
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\ROOT\WMI");

                ObjectQuery objectQuery = new ObjectQuery(@"SELECT * FROM MSSmBios_RawSMBiosTables Where InstanceName=""SMBiosData""");
                byte[] buffer = null;
                using (ManagementObjectSearcher smBiosData = new ManagementObjectSearcher(scope, objectQuery))
                using (ManagementObjectCollection datas = smBiosData.Get())
                {
                    foreach (var smBiosStruct in datas)
                    {
                        buffer = (byte[])((ManagementObject)smBiosStruct)[@"SMBiosData"];
                    }
                }

                if (buffer != null)
                {
                    // j marks where the current structure starts, and its second byte is the
                    // formatted length. i jumps past that formatted area, then scans for the
                    // double zero that ends the string area. For example, with j = 0 and a length
                    // byte of 16, scanning starts at 16; zeros at 20 and 21 set i to 22, so bytes
                    // 0 to 21 become one entry and the next structure starts at 22.
                    int i = 0;
                    int j = 0;
                    while (true)
                    {
                        if (buffer.Length > (j + 1))
                        {
                            i += buffer[j + 1];
                            for (; i < buffer.Length; i++)
                            {
                                if (buffer[i] == 0 && (i + 1) < buffer.Length && buffer[i + 1] == 0)
                                {
                                    //spare 2 0 word and prev index(const) i from while and for
                                    i += 2;
                                    break;
                                }
                            }

                            byte[] data = new byte[i - j];
                            Array.Clear(data, 0, data.Length);
                            Array.Copy(buffer, j, data, 0, i - j);

                            _table.Add(data);
                            j = i;
                        }
                        // A single byte left after the last structure holds none.
                        if (i >= buffer.Length - 1)
                            break;
                    }
                }
                // This is set even when no data came back, so an empty table is cached and the
                // device type stays 0.
                _canRead = true;
            }
            catch
            {
            }
            // Returns false only when an exception was thrown before the flag was set.
            return _canRead;
        }
    }
}
