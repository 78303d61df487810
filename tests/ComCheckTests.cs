/*
 * Checks that AdApiTest, called through IAdApiTest, returns its fixed string, number, result code
 * and message.
 */
using AdApiCOM;
using Xunit;

namespace AdApiCOM.Tests
{
    public class ComCheckTests
    {
        [Fact]
        public void AdApiTestReturnsItsFixedValues()
        {
            IAdApiTest test = new AdApiTest();
            Assert.Equal("Hello Calrofen....!", test.getHello());
            Assert.Equal(111L, test.getLong());
            IAdResult result = test.getResult();
            Assert.Equal(100, result.getResultCode());
            Assert.Equal("resultMessage", result.getExtendedMessage());
        }
    }
}
