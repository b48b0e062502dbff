using System;
using Xunit;
using static ZENSANIA.Explorer.BLL.Tests.Fixture;

namespace ZENSANIA.Explorer.BLL.Tests
{
    public class HostTests
    {
        [Fact]
        public void HostCreatesAnAccountVerifiesItsPasswordAndReadsItBack()
        {
            string login = Id(), role = Id();
            Assert.Equal(0, Host("IAccountService", "UpdateAccount", "{\"LoginID\":\"" + login + "\",\"Name\":\"Alice\"}", "\"secret\"", "[\"" + role + "\"]", "[]").Item1);
            Assert.Equal("true", Host("IAccountService", "VerifyPassword", "\"" + login + "\"", "\"secret\"").Item2.Trim());
            Assert.Contains("\"Name\": \"Alice\"", Host("IAccountService", "GetAccounts", "\"" + role + "\"").Item2);
        }

        [Fact]
        public void HostPrintsAFailureOnStandardErrorAndExitsWithOne()
        {
            Tuple<int, string, string> result = Host("IAccountService", "VerifyPassword", "\"" + Id() + "\"", "\"x\"");
            Assert.Equal(1, result.Item1);
            Assert.Contains("登录账号不存在", result.Item3);
        }

        [Fact]
        public void HostPicksAnOverloadByParameterTypesAndPrintsJobMessages()
        {
            string job = Guid.NewGuid().ToString();
            Tuple<int, string, string> result = Host("IJobService", "Run(Guid)", "\"" + job + "\"");
            Assert.Equal("ZENSANIA.Explorer.Job.Run: " + job, result.Item2.Trim());
            Assert.Equal(1, Host("IReportService", "GetMetadata", "\"x\"").Item1);
        }
    }
}
