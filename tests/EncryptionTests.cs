using CaltaRix.Framework.Data;
using Xunit;

namespace CaltaRix.Framework.Data.Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void EncryptThenDecryptGivesTheStringBack()
        {
            Operations operations = new Operations("Data Source=127.0.0.1,1;User ID=sa;Password=x", "a key", true);
            string encrypted = operations.Encrypt("plain text");
            Assert.NotEqual("plain text", encrypted);
            Assert.Equal("plain text", operations.Decrypt(encrypted));
        }
    }
}
