using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZENSANIA.Data.Linq;
using ZENSANIA.Explorer.BLL.Contracts;
using ZENSANIA.Explorer.Entities;
using Xunit;
using static ZENSANIA.Explorer.BLL.Tests.Fixture;

namespace ZENSANIA.Explorer.BLL.Tests
{
    /// <summary>Certificates: CertManage as ICertificateService.</summary>
    public class CertificateTests
    {
        private static ICertificateService Certs()
        {
            return Service<ICertificateService>();
        }

        private static string Applicant()
        {
            string login = Id();
            Service<IAccountService>().UpdateAccount(new Account { LoginID = login }, "pw", new List<string>(), new List<ACL>());
            return login;
        }

        private static Guid Plant(string login, int state, int endDays, int startDays = 0)
        {
            Guid guid = Guid.NewGuid();
            new Certificate { Guid = guid.ToString(), LoginID = login, CertState = state, CertInfo = "info", PrivateKey = "key", StartTime = DateTime.Now.AddDays(startDays), EndTime = DateTime.Now.AddDays(endDays) }.Insert();
            return guid;
        }

        private static Certificate Row(Guid guid)
        {
            return new DataEntityQuery<Certificate>().Single(c => c.Guid == guid.ToString());
        }

        private static Guid[] Guids(IEnumerable<Certificate> list)
        {
            return list.Select(c => new Guid(c.Guid)).ToArray();
        }

        private static void Fails(string message, Action action)
        {
            Assert.Equal(message, Assert.Throws<Exception>(action).Message);
        }

        private static void GuidFails(int state, int endDays, string message)
        {
            string login = Id();
            Plant(login, state, endDays);
            Fails(message, () => Certs().GetCertGuid(login));
        }

        private static void AssertCarriesItsKey(Certificate c)
        {
            X509Certificate2 x509 = new X509Certificate2(Convert.FromBase64String(c.CertInfo));
            Assert.Equal(2048, x509.PublicKey.Key.KeySize);
            Assert.True(new Mono.Security.X509.X509Certificate(x509.RawData).IsSelfSigned);
            Assert.Equal(Convert.FromBase64String(c.PrivateKey.Split('|')[5]), ((RSACryptoServiceProvider)x509.PublicKey.Key).ExportParameters(false).Modulus);
        }

        [Fact]
        public void ApplyStoresACertificateWithTheNewKeyAndRefusesASecondWhileOneIsValidOrPending()
        {
            string login = Applicant(), pending = Applicant();
            Fails("密码错误!", () => Certs().Apply(login, "wrong", null, 0));
            Certificate c = Row(Certs().Apply(login, "pw", null, 0));
            Assert.Equal(login, c.LoginID);
            Assert.Equal(2, c.CertState);
            Assert.Equal(DateTime.Now.AddYears(1).Date, c.EndTime.Date);
            AssertCarriesItsKey(c);
            Fails(login + "在证书有效期内已经申请过证书!", () => Certs().Apply(login, "pw", null, 0));
            Plant(pending, 4, 10, -1);
            Plant(pending, 1, 10);
            Fails("您已申请过证书,请先到后台获得审批后再申请!", () => Certs().Apply(pending, "pw", null, 0));
        }

        [Fact]
        public void GetCertGuidAndGetCertReturnTheValidCertificateAndGetCertRefusesAPendingOrExpiredOne()
        {
            string login = Id();
            Guid guid = Plant(login, 2, 10);
            Assert.Equal(guid, Certs().GetCertGuid(login));
            Assert.Equal("info\nkey", Certs().GetCert(guid));
            Fails("证书未通过审核!", () => Certs().GetCert(Plant(login, 1, 10)));
            Fails("证书已过期!", () => Certs().GetCert(Plant(login, 2, -1)));
        }

        [Fact]
        public void GetCertGuidRefusesMissingPendingUpdatedRevokedAndExpiredCertificates()
        {
            Fails("没有申请证书!", () => Certs().GetCertGuid(Id()));
            GuidFails(1, 10, "证书未通过审核!");
            GuidFails(3, 10, "证书已经更新!");
            GuidFails(4, 10, "证书已被吊销!");
            GuidFails(2, -1, "证书已过期!");
        }

        [Fact]
        public void UpdateCertIssuesANewCertificateOnlyForItsApplicantAndMarksTheOldOneUpdated()
        {
            string login = Applicant();
            Guid old = Plant(login, 2, 10);
            Fails("只有申请人才能更新证书!", () => Certs().UpdateCert(Id(), "pw", old));
            Fails("密码错误!", () => Certs().UpdateCert(login, "wrong", old));
            Guid guid = Certs().UpdateCert(login, "pw", old);
            Assert.NotEqual(old, guid);
            Assert.Equal(3, Row(old).CertState);
            Assert.Equal(guid, Certs().GetCertGuid(login));
            Certificate c = Row(guid);
            Assert.Equal(2, c.CertState);
            Assert.Equal(10, Math.Round((c.EndTime - c.StartTime).TotalDays));
            AssertCarriesItsKey(c);
            Fails("只有已通过证书审核的才能更新证书!", () => Certs().UpdateCert(login, "pw", Plant(login, 1, 10)));
            Fails("证书已更新!", () => Certs().UpdateCert(login, "pw", Plant(login, 3, 10)));
        }

        [Fact]
        public void RevokeCertSetsStateFourAfterWhichTheCertificateIsRefused()
        {
            string login = Applicant();
            Guid guid = Plant(login, 2, 10);
            Fails("只有申请人才能吊销证书!", () => Certs().RevokeCert(Id(), "pw", guid));
            Fails("密码错误!", () => Certs().RevokeCert(login, "wrong", guid));
            Certs().RevokeCert(login, "pw", guid);
            Assert.Equal(4, Row(guid).CertState);
            Fails("证书已被吊销!", () => Certs().GetCert(guid));
            Fails("证书已被吊销!", () => Certs().UpdateCert(login, "pw", guid));
            Fails("证书已被吊销!", () => Certs().RevokeCert(login, "pw", guid));
            Guid updated = Plant(login, 3, 10);
            Fails("证书已被更新,不能吊销!", () => Certs().RevokeCert(login, "pw", updated));
            Fails("证书已更新!", () => Certs().GetCert(updated));
        }

        [Fact]
        public void AnUnknownCertificateIsRefusedByGetCertUpdateCertAndRevokeCert()
        {
            Guid guid = Guid.NewGuid();
            Fails("审批未通过!", () => Certs().GetCert(guid));
            Fails("原始证书不存在!", () => Certs().UpdateCert(Id(), "pw", guid));
            Fails("没有这个证书!", () => Certs().RevokeCert(Id(), "pw", guid));
        }

        [Fact]
        public void GetCertificateListFiltersByLoginStateAndEndTime()
        {
            string login = Id();
            Guid near = Plant(login, 2, 10, -1), far = Plant(login, 4, 100), other = Plant(Id(), 2, 10);
            Assert.Equal(new[] { near, far }, Guids(Certs().GetCertificateList(login)));
            Assert.Equal(new[] { far }, Guids(Certs().GetCertificateList(login, 4, DateTime.Parse("1900-1-1"))));
            Assert.Equal(new[] { near }, Guids(Certs().GetCertificateList(login, -1, DateTime.Now.AddDays(50))));
            Assert.Equal(new[] { near, other }, Guids(Certs().GetCertificateList(2)).Where(g => g == near || g == far || g == other));
        }
    }
}
