/*
 * Issues, renews, looks up and revokes per-user RSA certificates, stored as Certificate entities
 * whose CertState drives every check: 1 awaits approval, 2 is approved, 3 has been replaced by a
 * renewal, 4 is revoked. Apply and UpdateCert verify the password through the account service,
 * build a certificate with the nested MakeCertRunner, and store its Base64 DER together with a
 * pipe-separated private key. MakeCertRunner runs makecert.exe to produce a certificate file,
 * swaps in a freshly generated 2048-bit key and re-signs the bytes. The lookups share one filtered
 * query, ordered by StartTime, so the last list element is always the user's newest certificate.
 * Parameters must be set before any issuing call.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using ZENSANIA.Data.ORM;
using ZENSANIA.Data.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Linq.Expressions;
using ZENSANIA.Explorer.Entities;
using ZENSANIA.Explorer.BLL.Contracts;

namespace ZENSANIA.Explorer.BLL
{
    /// <summary>
    /// Implements ICertificateService; the only instance state is the injected parameters object,
    /// which supplies the makecert location, output file, default lifetime and auditing switch.
    /// </summary>
    public class CertManage : ICertificateService
    {
        #region ICertificateService 成员
        IMakeCertParameters parameters;
        public IMakeCertParameters Parameters
        {
            get
            {
                return parameters;
            }
            set
            {
                parameters = value;
            }
        }

        /// <summary>
        /// The serialNumber argument is not forwarded: 0 is passed, so MakeCertRunner never adds
        /// the -# option.
        /// </summary>
        public X509Certificate2 CreateX509Cert(string friendlyName,string subject, DateTime beginDate, DateTime endDate,int serialNumber,out RSAParameters privateKey)
        {
            return MakeCertRunner.CreateCertAndExportKey(this.parameters.MakeCertPath, this.parameters.CertSavePath, this.parameters.CertFileName, friendlyName, subject, beginDate, endDate, 0, out privateKey);
        }


        /// <summary>
        /// Rejects the request if the newest certificate is still awaiting approval (state 1) or is
        /// approved and unexpired (state 2). Revoked, replaced or expired ones allow a new
        /// application.
        /// </summary>
        public Guid Apply(string loginID, string passWord, string friendName, int limitTime)
        {
            VerifyPassword(loginID, passWord);
            List<Certificate> certificates = this.GetCertificateList(loginID);
            if (certificates.Count > 0)
            {
                Certificate c = certificates[certificates.Count - 1];
                if (c.CertState == 1)
                    throw new Exception("您已申请过证书,请先到后台获得审批后再申请!");
                else if(c.CertState ==2 && c.EndTime > DateTime.Now)
                {
                    throw new Exception(loginID + "在证书有效期内已经申请过证书!");
                }
            }
            // A limitTime of 0 falls back to Parameters.LimitTime, counted in days.
            int time = limitTime;
            if (time == 0)
            {
                time = this.Parameters.LimitTime;
            }
            DateTime endDate = DateTime.Now.AddDays(time);
            // Whole multiples of 30 become calendar months and other multiples of 365 become
            // years. For example, 90 gives 3 months and 360 gives 12 months. 730 is not a multiple
            // of 30, so it gives 2 years, while 45 stays 45 days.
            if (time % 30 == 0)
            {
                endDate = DateTime.Now.AddMonths(time / 30);
            }
            else if (time % 365 == 0)
            {
                endDate = DateTime.Now.AddYears(time / 365);
            }

            {

                RSAParameters privateKey;
                // Friendly name and subject are both the supplied name.
                X509Certificate2 c2 = CreateX509Cert(friendName, friendName, DateTime.Now, endDate, 0, out privateKey);
                Certificate item = new Certificate();
                {
                    item.Guid = Guid.NewGuid().ToString();
                    item.LoginID = loginID;
                    // With auditing on, the record starts as pending (1) and GetCert refuses it
                    // until an approver changes the state. Otherwise it is approved (2) at once.
                    item.CertState = this.parameters.Auditing ? 1 : 2;
                    // The private key is kept in the database as the pipe-separated Base64 form
                    // that GetCert returns to the caller.
                    item.PrivateKey = RsaKeyXmlConverter.ToXmlString(privateKey);
                    item.CertInfo = Convert.ToBase64String(c2.RawData);
                    item.Name = friendName;
                    item.StartTime = DateTime.Now;
                    item.EndTime = endDate;
                    item.Insert();
                }
                return new Guid(item.Guid);
            }
        }
        /// <summary>
        /// 得到证书,返回为Base64的字符串和RSA的java格式私钥
        /// </summary>
        /// <param name="guid"></param>
        /// <returns><![CDATA[字符串格式为:Base64<EnterLine>RSA私钥]]></returns>
        public string GetCert(Guid guid)
        {
            // Loads the record by Guid. Refresh fills the entity and Exists reports whether a row
            // was found.
            Certificate cert = new Certificate() { Guid = guid.ToString() };
            cert.Refresh();
            if (!cert.Exists)
                throw new Exception("审批未通过!");
            if ( cert.CertState == 4)
                throw new Exception("证书已被吊销!");
            if (cert.CertState == 3)
                throw new Exception("证书已更新!");
            if (cert.CertState == 1)
                throw new Exception("证书未通过审核!");
            if (cert.EndTime <= DateTime.Now)
                throw new Exception("证书已过期!");

            // Certificate DER in Base64, a newline, then the pipe-separated private key fields.
            return cert.CertInfo + "\n" + cert.PrivateKey;
        }
        /// <summary>
        /// 更新证书,申请新证书
        /// </summary>
        /// <param name="loginID"></param>
        /// <param name="passWord"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        public Guid UpdateCert(string loginID, string passWord, Guid guid)
        {
            // Ownership is checked before the password, so a wrong owner is rejected without
            // consulting the account service.
            Certificate c = new Certificate() { Guid = guid.ToString() };
            c.Refresh();
            if (!c.Exists)
                throw new Exception("原始证书不存在!");
            if (c.LoginID != loginID)
                throw new Exception("只有申请人才能更新证书!");
            VerifyPassword(loginID, passWord);
            // Only an approved certificate (state 2) can be renewed, even an expired one, since
            // EndTime is not checked here.
            if (c.CertState == 1)
                throw new Exception("只有已通过证书审核的才能更新证书!");
            if (c.CertState == 3)
                throw new Exception("证书已更新!");
            if (c.CertState == 4)
                throw new Exception("证书已被吊销!");
            // The new certificate keeps the original lifetime: a record spanning 90 days yields
            // one ending 90 days from now.
            TimeSpan timeSpan = c.EndTime - c.StartTime;
            DateTime endDate = DateTime.Now.AddDays(timeSpan.TotalDays);
            RSAParameters privateKey;
            X509Certificate2 c2 = CreateX509Cert(c.Name, c.Name, DateTime.Now, endDate, 0, out privateKey);
            // The old row is marked replaced and saved before the Guid is changed, because Update
            // targets the row by its current Guid. Reordering these lines would overwrite the
            // wrong record.
            c.CertState = 3;
            c.Update();
            // The same entity object is reused for the new row, so LoginID and Name carry over
            // from the replaced certificate.
            c.Guid = Guid.NewGuid().ToString();
            c.StartTime = DateTime.Now;
            c.EndTime = endDate;
            c.CertState = this.parameters.Auditing ? 1 : 2;
            c.PrivateKey = RsaKeyXmlConverter.ToXmlString(privateKey);
            c.CertInfo = Convert.ToBase64String(c2.RawData);
            c.Insert();
            return new Guid(c.Guid);


        }

        public Guid GetCertGuid(string loginID)
        {
            // The list is ordered by StartTime, so the last entry is the most recent application.
            // Older ones are ignored.
            List<Certificate> certificates = this.GetCertificateList(loginID);
            if (certificates.Count == 0)
                throw new Exception("没有申请证书!");
            Certificate c = certificates[certificates.Count - 1];
            if (c.CertState == 1)
                throw new Exception("证书未通过审核!");
            else if (c.CertState == 3)
                throw new Exception("证书已经更新!");
            else if (c.CertState == 4)
                throw new Exception("证书已被吊销!");
            else if (c.EndTime  <= DateTime.Now)
                throw new Exception("证书已过期!");
            return new Guid(c.Guid);
        }

        /// <summary>
        /// Certificates in state 1 or 2 can be revoked. Revoking sets state 4, after which GetCert
        /// and GetCertGuid reject the certificate.
        /// </summary>
        public void RevokeCert(string loginID, string passWord,Guid guid)
        {
            Certificate c = new Certificate() { Guid = guid.ToString() };
            c.Refresh();
            if (!c.Exists)
                throw new Exception("没有这个证书!");
            if (c.LoginID != loginID)
                throw new Exception("只有申请人才能吊销证书!");
            VerifyPassword(loginID, passWord);
            if (c.CertState == 4)
                throw new Exception("证书已被吊销!");
            if (c.CertState == 3)
                throw new Exception("证书已被更新,不能吊销!");
            c.CertState = 4;
            c.Update();
        }
        #endregion

        /// <summary>
        /// 验证申请人的密码
        /// </summary>
        /// <param name="loginID"></param>
        /// <param name="passWord"></param>
        private static void VerifyPassword(string loginID, string passWord)
        {
            // Resolves the account service from the global service container on each call.
            IAccountService accounts = (IAccountService)ZENSANIA.Services.ServiceContainer.GetService(typeof(IAccountService));
            if (!accounts.VerifyPassword(loginID, passWord))
                throw new Exception("密码错误!");
        }

        #region ICertificateService 成员

        /// <summary>
        /// An empty loginID, a state of -1 and the date 1900-1-1 are sentinels meaning "no filter"
        /// in the four-argument overload.
        /// </summary>
        public List<Certificate> GetCertificateList()
        {
            return this.GetCertificateList(string.Empty);
        }

        public List<Certificate> GetCertificateList(string loginID)
        {
            return this.GetCertificateList(loginID, -1, DateTime.Parse("1900-1-1"));
        }

        public List<Certificate> GetCertificateList(int state)
        {
            return this.GetCertificateList(string.Empty, state, DateTime.Parse("1900-1-1"));
        }

        /// <summary>
        /// Builds an AND-combined predicate from whichever filters are not at their sentinel
        /// values. With no filters, every certificate is returned. A null loginID throws on Length.
        /// </summary>
        public List<Certificate> GetCertificateList(string loginID, int state, DateTime limitTime)
        {
            var query = new DataEntityQuery<Certificate>().Select(itemUnit => itemUnit);
            Expression<Func<Certificate, bool>> predicate = PredicateExtensions.Create<Certificate>();
            if (loginID.Length > 0)
                predicate = predicate.And(itemUnit => itemUnit.LoginID == loginID);
            if (state > -1)
                predicate = predicate.And(itemUnit => itemUnit.CertState == state);
            if (limitTime != DateTime.Parse("1900-1-1"))
                predicate = predicate.And(itemUnit => itemUnit.EndTime <= limitTime);
            query = query.Where(predicate);
            // StartTime ordering is what lets Apply and GetCertGuid treat the last element as the
            // newest certificate.
            query = query.OrderBy(item => item.StartTime);
            return query.ToList();
        }
        #endregion

        /// <summary>
        /// Wraps makecert.exe. Both builders write to one shared file path and read it back, so all
        /// runs are serialized on a single static lock.
        /// </summary>
        private class MakeCertRunner
        {
            private static object locker = new object();

            /// <summary>
            /// 生成证书
            /// </summary>
            /// <param name="makeCertPath">制作证书路径,即makecert.exe文件路径</param>
            /// <param name="savePath">保存证书路径</param>
            /// <param name="fileName">证书文件名称,以.cer结尾</param>
            /// <param name="friendlyName">证书友好名称</param>
            /// <param name="subject">证书所有者</param>
            /// <param name="beginDate">证书开始时间</param>
            /// <param name="endDate">证书结束时间</param>
            /// <param name="serialNumber">证书序列号</param>
            /// <returns></returns>
            public static X509Certificate2 CreateCertWithMakeCert(string makeCertPath, string savePath, string fileName, string friendlyName, string subject, DateTime beginDate, DateTime endDate, int serialNumber)
            {
                // Older variant without SHA-256 or key replacement. Its private key stays with
                // whatever makecert produced.
                string makeCert = Path.Combine(makeCertPath, "makecert.exe");
                string filePath = Path.Combine(savePath, fileName);

                StringBuilder sbmc = new StringBuilder();
                // Arguments are quoted. EscapeArgument strips characters that could break out of
                // the quotes.
                sbmc.AppendFormat(" -n \"{0}\" ", EscapeArgument(subject));
                if (serialNumber > 0)
                {
                    sbmc.AppendFormat(" -# {0} ", serialNumber);
                }
                sbmc.Append(" -len 2048");
                // Dates are formatted with an explicit MM/dd/yyyy pattern for the makecert -e and
                // -m options.
                sbmc.AppendFormat(" -e \"{0}\"", beginDate.ToString("MM/dd/yyyy"));
                sbmc.AppendFormat(" -m \"{0}\"", endDate.ToString("MM/dd/yyyy"));
                sbmc.AppendFormat(" \"{0}\"", filePath);

                // Deleting any stale file first ensures the bytes read back come from this run.
                // The lock keeps another request from deleting or overwriting the file in between.
                Monitor.Enter(locker);
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath); //如果存在则删除 
                    }
                    Process proc = Process.Start(makeCert, sbmc.ToString());
                    proc.WaitForExit();

                    byte[] c = File.ReadAllBytes(filePath);
                    X509Certificate2 c2 = new X509Certificate2(c);
                    if (friendlyName != null)
                    {
                        c2.FriendlyName = friendlyName;
                    }
                    return c2;
                }
                finally
                {
                    Monitor.Exit(locker);
                }
            }

            public static X509Certificate2 CreateCertAndExportKey(string makeCertPath, string savePath, string fileName, string friendlyName, string subject, DateTime beginDate, DateTime endDate, int serialNumber, out RSAParameters privateKey)
            {
                string makeCert = Path.Combine(makeCertPath, "makecert.exe");
                string certPath =Path.Combine(savePath , fileName);

                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                StringBuilder sbmc = new StringBuilder();
                sbmc.AppendFormat(" -n \"{0}\" ", EscapeArgument(subject));
                if (serialNumber > 0)
                {
                    sbmc.AppendFormat(" -# {0} ", serialNumber);
                }
                // Requests a SHA-256, 2048-bit certificate. The later checks depend on the
                // 256-byte modulus this produces.
                sbmc.Append(" -a sha256 -len 2048 ");
                sbmc.AppendFormat(" -e \"{0}\" ", beginDate.ToString("MM/dd/yyyy"));
                sbmc.AppendFormat(" -m \"{0}\" ", endDate.ToString("MM/dd/yyyy"));
                sbmc.AppendFormat(" \"{0}\" ", certPath);

                Monitor.Enter(locker);
                try
                {
                    if (File.Exists(certPath))
                    {
                        File.Delete(certPath);
                    }
                    Process proc = Process.Start(makeCert, sbmc.ToString());
                    proc.WaitForExit();

                    byte[] c = ReadFileBytes(certPath);
                    X509Certificate2 c2 = new X509Certificate2(c);
                    // Casting to RSACryptoServiceProvider assumes the classic .NET Framework key
                    // type returned by PublicKey.Key.
                    RSACryptoServiceProvider rsa2048 = (RSACryptoServiceProvider)c2.PublicKey.Key;
                    RSAParameters publicKey = rsa2048.ExportParameters(false);
                    // A 2048-bit modulus is exactly 256 bytes and the exponent must be the three
                    // bytes 01 00 01 (65537). The modulus is then located and overwritten byte for
                    // byte, which keeps every DER length unchanged.
                    if (publicKey.Modulus.Length != 256)
                    {
                        throw new Exception("无法找到匹配的公钥!");
                    }
                    if (publicKey.Exponent.Length != 3)
                    {
                        throw new Exception("无法找到匹配的公钥!");
                    }
                    if (publicKey.Exponent[0] != 1 || publicKey.Exponent[1] != 0 || publicKey.Exponent[2] != 1)
                    {
                        throw new Exception("只支持1和0和1组成的数字公钥!");
                    }
                    byte[] k = publicKey.Modulus;

                    //在证书内容中查找公钥模数的位置
                    int i = 0;
                    int j = 0;
                    int p = 0;
                    // Scans the DER bytes for the modulus. On a mismatch, matching restarts at the
                    // next byte. On success, p holds the offset where the modulus starts.
                    while (i < c.Length)
                    {
                        if (c[i] == k[j])
                        {
                            i++;
                            j++;
                            if (j == k.Length)
                            {
                                p = i - k.Length;
                                break;
                            }
                        }
                        else
                        {
                            j = 0;
                            i++;
                        }
                    }
                    if (j != k.Length)
                    {
                        throw new Exception("无法找到匹配的公钥!");
                    }

                    //用新生成的密钥替换证书中的公钥模数
                    rsa2048 = new RSACryptoServiceProvider(2048);
                    publicKey = rsa2048.ExportParameters(false);
                    privateKey = rsa2048.ExportParameters(true);
                    for (j = 0; j < 256; j++)
                    {
                        c[p + j] = publicKey.Modulus[j];
                    }
                    //用新生成的密钥重新签名证书内容,签名是证书的最后256个字节
                    byte[] signature = rsa2048.SignData(c, 4, 4 + ((c[6] << 8) | c[7]), "SHA256");
                    // The signature BIT STRING ends the certificate, so the 256-byte signature
                    // from the new key overwrites the final 256 bytes in place.
                    Buffer.BlockCopy(signature, 0, c, c.Length - signature.Length, signature.Length);
                    // Re-parsed from the modified bytes so RawData and PublicKey reflect the new
                    // key.
                    c2 = new X509Certificate2(c);
                    if (friendlyName != null)
                    {
                        c2.FriendlyName = friendlyName;
                    }
                    return c2;
                }
                finally
                {
                    Monitor.Exit(locker);
                }
            }

            /// <summary>
            /// Reads the whole file with a single Read call into a buffer sized from the stream
            /// length.
            /// </summary>
            internal static byte[] ReadFileBytes(string path)
            {
                System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);

                try
                {
                    int fileLen = (int)fs.Length;
                    byte[] buffer = new byte[fileLen];
                    fs.Read(buffer, 0, fileLen);

                    return buffer;
                }
                finally
                {
                    if (fs != null)
                        fs.Dispose();
                }
            }

            /// <summary>
            /// Removes double quotes and trailing backslashes; a trailing backslash would escape
            /// the closing quote added around the value. Null returns null, which AppendFormat
            /// writes as an empty string.
            /// </summary>
            private static string EscapeArgument(string value)
            {
                if (value == null)
                    return null;
                return value.Replace("\"", string.Empty).TrimEnd('\\');
            }
        }

        /// <summary>
        /// Despite the method names, the format is not XML. It is the eight RSAParameters fields,
        /// each Base64-encoded and joined by '|'.
        /// </summary>
        private class RsaKeyXmlConverter
        {
            /// <summary> 
            /// .net RSA私钥转java格式 
            /// </summary> 
            /// <param name="rsa">.net私钥</param> 
            /// <returns></returns> 
            public static string ToXmlString(RSAParameters rsa )
            { 
                // Field order is fixed at D, DP, DQ, Exponent, InverseQ, Modulus, P, Q, and
                // FromXmlString relies on the same order.
                StringBuilder sBuilder = new StringBuilder();
                sBuilder.Append(Convert.ToBase64String(rsa.D));
                sBuilder.Append("|");
                sBuilder.Append(Convert.ToBase64String(rsa.DP));
                sBuilder.Append("|");
                sBuilder.Append(Convert.ToBase64String(rsa.DQ));
                sBuilder.Append("|");
                sBuilder.Append(Convert.ToBase64String(rsa.Exponent));
                sBuilder.Append("|");
                sBuilder.Append(Convert.ToBase64String(rsa.InverseQ));
                sBuilder.Append("|");
                sBuilder.Append(Convert.ToBase64String(rsa.Modulus));
                sBuilder.Append("|");
                sBuilder.Append(Convert.ToBase64String(rsa.P));
                sBuilder.Append("|");
                sBuilder.Append(Convert.ToBase64String(rsa.Q));

                return sBuilder.ToString();
            }

            /// <summary> 
            /// JAVA RSA私钥转.NET 
            /// </summary> 
            /// <param name="middle">java私钥</param> 
            /// <returns></returns> 
            public static RSAParameters FromXmlString(string middle)
            {
                // '|' never occurs in Base64 output, so splitting gives back the eight fields.
                // Input with fewer than eight parts throws IndexOutOfRangeException.
                string[] jscx = middle.Split('|');
                RSAParameters jscs = new RSAParameters();
                jscs.D = Convert.FromBase64String(jscx[0]);
                jscs.DP = Convert.FromBase64String(jscx[1]);
                jscs.DQ = Convert.FromBase64String(jscx[2]);
                jscs.Exponent = Convert.FromBase64String(jscx[3]);
                jscs.InverseQ = Convert.FromBase64String(jscx[4]);
                jscs.Modulus = Convert.FromBase64String(jscx[5]);
                jscs.P = Convert.FromBase64String(jscx[6]);
                jscs.Q = Convert.FromBase64String(jscx[7]);
                return jscs;
            }
        }
    }
}
