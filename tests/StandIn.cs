using SqlServerStandIn;
using Xunit;

namespace CaltaRix.Framework.Data.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in from stubs/ once, on a free port of 127.0.0.1, for every test class of the collection.
    /// </summary>
    public class StandIn
    {
        public StandIn()
        {
            this.ConnectionString = "Data Source=127.0.0.1," + new TdsServer(0).Start() + ";User ID=sa;Password=x";
        }

        public string ConnectionString { get; }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }

    public class Country
    {
        public Country()
        {
        }

        public Country(int id)
        {
            this.Id = id;
        }

        [PrimaryKey]
        public int Id { get; set; }

        [DataBaseExistence]
        public object Find(int id)
        {
            return id > 0 ? this : null;
        }
    }

    public class Person
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Country Country { get; set; }
    }
}
