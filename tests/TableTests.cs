/*
 * Tests the table helpers Insert, Update and Delete, and the encryption helpers, against the
 * shared StandIn server. The second test ties them together: it shows that Insert stores strings
 * as Encrypt would produce them and that object mapping decrypts them again.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace CaltaRix.Framework.Data.Tests
{
    [Collection("stand-in")]
    public class TableTests
    {
        private readonly StandIn standIn;

        public TableTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void InsertUpdateAndDeleteChangeTheRows()
        {
            Operations operations = new Operations(this.standIn.ConnectionString);
            operations.ExecuteNoneQuery("create table J6Items (Id integer primary key, Name nvarchar(50), Qty int)");
            operations.Insert("J6Items", new Parameter("Name", "a"), new Parameter("Qty", 1));
            // A null value is accepted for a column parameter.
            operations.Insert("J6Items", new Parameter("Name", "b"), new Parameter("Qty", null));
            operations.Update("J6Items", "Name", "a", new Parameter("Qty", 5));
            operations.Delete("J6Items", "Id", 2);
            DataTable table = operations.ExecuteQuery("select Name, Qty from J6Items");
            Assert.Equal(new object[] { "a", 5 }, table.Rows.Cast<DataRow>().Single().ItemArray);
        }

        [Fact]
        public void EncryptionUsesTheKeyAndStoresStringsEncrypted()
        {
            Operations operations = new Operations(this.standIn.ConnectionString, "j7 key", true);
            // The one-argument overload uses the instance's key, here "j7 key".
            string encrypted = operations.Encrypt("Ann");
            Assert.NotEqual("Ann", encrypted);
            Assert.Equal("Ann", operations.Decrypt(encrypted));
            // The same text under a different key gives different output, and it decrypts only
            // when given that same key.
            string other = operations.Encrypt("Ann", "another key");
            Assert.NotEqual(encrypted, other);
            Assert.Equal("Ann", operations.Decrypt(other, "another key"));
            operations.ExecuteNoneQuery("create table J7People (Id integer primary key, Name nvarchar(200))");
            operations.Insert("J7People", new Parameter("Name", "Ann"));
            Assert.Equal("Ann", operations.ExecuteQueryToList<Person>("select * from J7People").Single().Name);
            // The stored raw value equals the earlier Encrypt("Ann"), so encrypting the same text
            // with the same key gives the same result each time.
            Assert.Equal(encrypted, operations.ExecuteQuery("select Name from J7People").Rows[0][0]);
            Operations withoutKey = new Operations(this.standIn.ConnectionString, null, true);
            // With encryption on and a null key, Insert throws, and the message carries leading
            // and trailing spaces.
            Assert.Equal(" Encryption key can't be null ", Assert.Throws<Exception>(() => withoutKey.Insert("J7People", new Parameter("Name", "Bob"))).Message);
        }
    }
}
