using AdApiCOM;
using Xunit;

namespace AdApiCOM.Tests
{
    public class LogonTests
    {
        /// <summary>
        /// Wrong credentials use a user that does not exist, so that repeated runs lock out no one
        /// but carol, whom this test locks out on purpose.
        /// </summary>
        [Fact]
        public void IsAuthenticatedMapsTheLogonResult()
        {
            IAdApi api = new AdApi();
            Assert.Equal(1, api.isAuthenticated("alice", "Passw0rd-1", "EXAMPLE").getResultCode());
            Assert.Equal(-1, api.isAuthenticated("nobody", "wrong", "EXAMPLE").getResultCode());
            Assert.Equal(-3, api.isAuthenticated("bob", "Passw0rd-1", "EXAMPLE").getResultCode());

            for (int i = 0; i < 3; i++)
                api.isAuthenticated("carol", "wrong", "EXAMPLE");
            Assert.Equal(-4, api.isAuthenticated("carol", "Passw0rd-1", "EXAMPLE").getResultCode());

            IAdResult dave = api.isAuthenticated("dave", "Passw0rd-1", "EXAMPLE");
            Assert.Equal(-5, dave.getResultCode());
            Assert.Contains("(1907)", dave.getExtendedMessage());
        }
    }
}
