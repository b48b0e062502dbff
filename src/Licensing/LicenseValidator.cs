/*
 * Decides whether the program is licensed, and fingerprints the machine it runs on. A LicenseStore
 * singleton reads a key=value license file from the base directory, builds one LicenseValidator
 * from the matching value and caches it for later calls. The machine code joins processor, disk
 * and network-adapter identifiers read through WMI and the registry, then reduces them to two
 * byte-sum checksums. LicenseCrypto unpacks a hex blob that carries an embedded key, then decrypts
 * the rest with it. Most names and format strings are fetched by number from StringTable at run
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using LookupStrings;
using Microsoft.Win32;

namespace Licensing
{
    internal partial class LicenseValidator
    {
        /// <summary>
        /// Both values are fetched once, when the type is first used, and serve as the default
        /// ProductKey and RegistrationName.
        /// </summary>
        public static readonly string PrimaryConstant = StringTable.GetString(9120);
        public static readonly string SecondaryConstant = StringTable.GetString(9166);

        public ZENSANIA.LicenseException LastError { get; set; }

        public string ProductKey { get; set; }

        public string RegistrationName { get; set; }

        public string MachineId { get; set; }

        public DateTime IssueDate { get; set; }

        public DateTime ExpiryDate { get; set; }

        public int AttemptCount { get; set; }

        public string ActivationCode { get; set; }

        public bool IsValid { get; set; }

        /// <summary>
        /// The defaults describe an unlicensed state: ExpiryDate is yesterday's date, so any date
        /// check fails, and AttemptCount is -1.
        /// </summary>
        private void InitializeDefaults()
        {
            MachineId = Guid.Empty.ToString().Replace(StringTable.GetString(8370), string.Empty);
            ProductKey = PrimaryConstant;
            RegistrationName = SecondaryConstant;
            ExpiryDate = ZENSANIA.Environment.NowTime.Date.AddDays(-1d);
            IssueDate = ExpiryDate;
            AttemptCount = -1;
            ActivationCode = string.Empty;
        }

        /// <summary>
        /// Adds up the ASCII byte values of the trimmed text; for example "AB" gives 65 + 66 = 131.
        /// Characters outside ASCII are encoded as '?' (63), and a null argument throws.
        /// </summary>
        private int ComputeChecksum(string text)
        {
            int sum = 0;
            byte[] bytes = Encoding.ASCII.GetBytes(text.Trim());
            foreach (byte value in bytes)
            {
                sum += value;
            }

            return sum;
        }

        private string BuildMachineCode()
        {
            string code = string.Empty;
            code += GetProcessorKey();
            code += GetDiskKey();
            code += GetMacAddressKey();
            // If all three sources return nothing, a fixed table string is used, so the halves
            // below still have text to sum.
            if (code.Length < 1)
            {
                code += StringTable.GetString(8376);
            }

            // An odd length puts the extra character in the second half: for length 7, the first
            // half is 3 characters and the second is 4.
            string firstHalf = code.Substring(0, code.Length / 2);
            string secondHalf = code.Substring(firstHalf.Length, code.Length - firstHalf.Length);
            return ComputeChecksum(firstHalf).ToString(StringTable.GetString(8412)) + ComputeChecksum(secondHalf).ToString(StringTable.GetString(8420));
        }

        /// <summary>
        /// Joins one property from every instance of a WMI class, with a separator between values.
        /// There is no try/catch here, so WMI errors reach the caller.
        /// </summary>
        private string GetProcessorKey()
        {
            string result = string.Empty;
            ManagementClass managementClass = new ManagementClass(StringTable.GetString(8428));
            ManagementObjectCollection instances = managementClass.GetInstances();
            foreach (ManagementObject item in instances)
            {
                string value = item.Properties[StringTable.GetString(8462)].Value.ToString().Trim();
                if (!string.IsNullOrEmpty(result))
                {
                    result += StringTable.GetString(8488);
                }

                result += value;
            }

            return result;
        }

        /// <summary>
        /// Tries up to three WMI sources in turn and keeps the first instance's value from each.
        /// The first two failures are swallowed; the third source is also queried when the result
        /// contains a certain table string.
        /// </summary>
        private string GetDiskKey()
        {
            string result = string.Empty;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.GetString(8494));
                foreach (ManagementObject item in searcher.Get())
                {
                    result = item.Properties[StringTable.GetString(8564)].Value.ToString().Trim();
                    break;
                }
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(result))
            {
                try
                {
                    ManagementClass managementClass = new ManagementClass(StringTable.GetString(8592));
                    foreach (ManagementObject item in managementClass.GetInstances())
                    {
                        result = item.Properties[StringTable.GetString(8626)].Value.ToString().Trim();
                        break;
                    }
                }
                catch
                {
                }
            }

            // This stage has no try/catch, so its errors propagate. It takes the property from the
            // first instance whose key property equals the table value.
            if (string.IsNullOrEmpty(result) || result.Contains(StringTable.GetString(8640)))
            {
                ManagementClass managementClass = new ManagementClass(StringTable.GetString(8646));
                foreach (ManagementObject item in managementClass.GetInstances())
                {
                    string key = item.Properties[StringTable.GetString(8684)].Value.ToString().Trim();
                    if (key == StringTable.GetString(8706))
                    {
                        result = item.Properties[StringTable.GetString(8712)].Value.ToString().Trim();
                        break;
                    }
                }
            }

            if (result == null)
            {
                result = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Returns the empty string if nothing qualifies. Any exception ends the scan, but
        /// addresses gathered before it are still returned.
        /// </summary>
        public string GetMacAddressKey()
        {
            string result = string.Empty;
            try
            {
                // Sorting by name keeps the joined address list in a stable order between runs.
                List<NetworkInterface> adapters = NetworkInterface.GetAllNetworkInterfaces().OrderBy(adapter => adapter.Name).ToList();
                foreach (NetworkInterface adapter in adapters)
                {
                    string keyPath = string.Concat(StringTable.GetString(8752), adapter.Id, StringTable.GetString(8916));
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, false);
                    if (key == null)
                    {
                        continue;
                    }

                    string deviceValue = key.GetValue(StringTable.GetString(8942), "").ToString();
                    int typeValue = Convert.ToInt32(key.GetValue(StringTable.GetString(8972), 0));
                    bool prefixMatches = deviceValue.Length > 3 && deviceValue.Substring(0, 3) == StringTable.GetString(9000);
                    // An adapter is kept if its device value starts with the table prefix or its
                    // type value is 2; otherwise it is skipped.
                    if (!prefixMatches && typeValue != 2)
                    {
                        continue;
                    }

                    string address = adapter.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrEmpty(address))
                    {
                        // PhysicalAddress.ToString gives hex digits with no separators, for
                        // example "001A2B3C4D5E", which is split here into six two-character
                        // groups for the format string. A shorter address makes Substring throw,
                        // which ends the scan through the outer catch.
                        address = string.Format(StringTable.GetString(9010), new object[] { address.Substring(0, 2), address.Substring(2, 2), address.Substring(4, 2), address.Substring(6, 2), address.Substring(8, 2), address.Substring(10, 2) });
                        if (!string.IsNullOrEmpty(result))
                        {
                            result += StringTable.GetString(9060);
                        }

                        result += address;
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Holds the one loaded validator for the whole process.
        /// </summary>
        internal class LicenseStore
        {
            private static LicenseStore instance;
            private static readonly object syncRoot = new object();
            private LicenseValidator license;

            private LicenseStore()
            {
            }

            /// <summary>
            /// Double-checked locking: the second null test stops two threads that both passed the
            /// first test from creating two instances.
            /// </summary>
            public static LicenseStore GetInstance()
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new LicenseStore();
                        }
                    }
                }

                return instance;
            }

            /// <summary>
            /// A missing file returns a fresh validator with LastError set, but it is not cached,
            /// so a later call checks the file again. A read or parse failure is cached like a
            /// success.
            /// </summary>
            public static LicenseValidator Load()
            {
                if (GetInstance().license != null)
                {
                    return GetInstance().license;
                }

                string path = Path.Combine(ZENSANIA.Environment.BaseDirectory, StringTable.GetString(9184));
                LicenseValidator validator;
                if (!File.Exists(path))
                {
                    validator = new LicenseValidator();
                    validator.LastError = new ZENSANIA.LicenseException(StringTable.GetString(9210));
                    return validator;
                }

                try
                {
                    string text = File.ReadAllText(path);
                    // The three table strings act as line separators, and RemoveEmptyEntries drops
                    // blank lines.
                    string[] lines = text.Split(new string[] { StringTable.GetString(9252), StringTable.GetString(9258), StringTable.GetString(9266) }, StringSplitOptions.RemoveEmptyEntries);
                    List<string> entries = lines.Where(line => !string.IsNullOrEmpty(line)).ToList();
                    // Each entry is split on '=': an entry without '=' throws and takes the catch
                    // path, and a value containing '=' is cut at its second '='.
                    List<StringPair<string, string>> pairs = entries.Select(entry => new StringPair<string, string>(entry.Split(new char[] { '=' })[0], entry.Split(new char[] { '=' })[1])).ToList();
                    // Keys are upper-cased before comparison, so their case does not matter. If no
                    // key matches, value is null.
                    string value = pairs.Where(pair => pair.Key.ToUpper() == StringTable.GetString(9292)).Select(pair => pair.Vale).FirstOrDefault();
                    validator = new LicenseValidator(value);
                }
                catch
                {
                    validator = new LicenseValidator();
                    validator.LastError = new ZENSANIA.LicenseException(StringTable.GetString(9272));
                }

                GetInstance().license = validator;
                return GetInstance().license;
            }
        }

        private static class LicenseCrypto
        {
            /// <summary>
            /// The blob layout is a 4-byte key length at offset 0, then 16 bytes that are skipped,
            /// then the key starting at offset 20, then the ciphertext. For example, 300 bytes with
            /// key length 148 gives 300 − 148 − 20 = 132 cipher bytes at offset 168.
            /// </summary>
            public static string Decrypt(string text)
            {
                byte[] data = ZENSANIA.Security.Bytes.FromHex(text);
                int keyLength = BitConverter.ToInt32(data, 0);
                byte[] key = new byte[keyLength];
                byte[] cipher = new byte[data.Length - keyLength - 4 - 16];
                Buffer.BlockCopy(data, 20, key, 0, key.Length);
                Buffer.BlockCopy(data, 20 + key.Length, cipher, 0, cipher.Length);
                // The key bytes are passed to the RSA call as Base64 text.
                string keyText = Convert.ToBase64String(key);
                byte[] plain = ZENSANIA.Security.Cryptography.RSA.Decrypt(cipher, keyText);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
