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
    }
}
