/*
 * Builds a LicenseValidator either empty or from encrypted license text. The text is decrypted,
 * split into name=value lines and copied into the fields, then checked against this machine's code
 * and the current time. Any failure leaves the defaults, with IsValid false and LastError set.
 * StringPair is a plain key/value holder whose values are set only by its constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LookupStrings;

namespace Licensing
{
    internal partial class LicenseValidator
    {
        /// <summary>
        /// 无许可：默认值
        /// </summary>
        public LicenseValidator()
        {
            InitializeDefaults();
        }

        /// <summary>
        /// 解密许可内容（每行“名称=值”），仅当机器码相符且未过期时有效；否则为默认值并记录错误
        /// </summary>
        public LicenseValidator(string license)
        {
            try
            {
                // Lines may end in CR, LF or CRLF, and empty entries are dropped; a line without
                // '=' makes pair[1] throw, and a repeated name (case ignored) makes ToDictionary
                // throw.
                Dictionary<string, string> values = LicenseCrypto.Decrypt(license)
                    .Split(new string[] { StringTable.GetString(9252), StringTable.GetString(9258), StringTable.GetString(9266) }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split(new char[] { '=' }, 2))
                    .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
                ProductKey = values["ProductKey"];
                RegistrationName = values["RegistrationName"];
                MachineId = values["MachineId"];
                IssueDate = DateTime.Parse(values["IssueDate"]);
                ExpiryDate = DateTime.Parse(values["ExpiryDate"]);
                AttemptCount = int.Parse(values["AttemptCount"]);
                ActivationCode = values["ActivationCode"];
                // An expiry equal to the current time still counts as valid.
                IsValid = MachineId == BuildMachineCode() && ExpiryDate >= ZENSANIA.Environment.NowTime;
                if (!IsValid)
                {
                    throw new ZENSANIA.LicenseException("许可不适用于本机或已过期。");
                }
            }
            catch (Exception e)
            {
                // Resets the fields already assigned before the failure, so a half-read license
                // leaves no partial values.
                InitializeDefaults();
                IsValid = false;
                // Keeps the exception thrown for a license that is for another machine or expired;
                // any other failure, such as a missing name or an unparsable date, becomes the
                // generic format error.
                LastError = e as ZENSANIA.LicenseException ?? new ZENSANIA.LicenseException(StringTable.GetString(9272));
            }
        }
    }

    /// <summary>
    /// 键值对
    /// </summary>
    internal class StringPair<TKey, TValue>
    {
        public StringPair(TKey key, TValue value)
        {
            Key = key;
            Vale = value;
        }

        public TKey Key { get; private set; }

        public TValue Vale { get; private set; }
    }
}
