/*
 * Tests the query methods of Operations against the server at the StandIn fixture's connection
 * string. They cover reading a DataTable from text and from procedures, mapping rows to objects by
 * property name, reading output parameters, building procedure parameters from an object, and the
 * errors thrown for bad commands. Every test builds its own Operations and creates its own tables
 * and procedures with a per-test prefix (J2, J3 and so on). The prefix keeps tests that share the
 * fixture's one server from creating the same name twice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace CaltaRix.Framework.Data.Tests
{
    /// <summary>
    /// Joins the collection defined by StandInCollection, so xUnit passes the one shared StandIn
    /// instance to the constructor and does not run these tests in parallel with other classes of
    /// that collection.
    /// </summary>
    [Collection("stand-in")]
    public class QueryTests
    {
        private readonly StandIn standIn;

        public QueryTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void ExecuteQueryFillsADataTableFromTextAndFromAProcedure()
        {
            Operations operations = new Operations(this.standIn.ConnectionString);
            operations.ExecuteNoneQuery("create table J2Items (Id integer primary key, Name nvarchar(50))");
            operations.ExecuteNoneQuery("insert into J2Items (Name) values ('a'), ('b')");
            // The procedure both returns rows and sets @Total, so one call exercises the DataTable
            // result and the output parameters together.
            operations.ExecuteNoneQuery("create procedure J2List @Total int output as select Name from J2Items order by Id; set @Total = (select count(*) from J2Items)");
            DataTable table = operations.ExecuteQuery("select Id, Name from J2Items order by Id");
            // The inserts leave Id empty and the assertion expects Ids 1 and 2 in insert order, so
            // row index 1 is (2, "b").
            Assert.Equal(new object[] { 2, "b" }, table.Rows[1].ItemArray);
            // The parameter is named "Id" without the @ and still binds to @Id in the text.
            Assert.Equal("b", operations.ExecuteQuery("select Name from J2Items where Id = @Id", Operations.CommandType.Text, new Parameter("Id", 2)).Rows.Cast<DataRow>().Single()[0]);
            List<Parameter> outParams;
            // Total starts at 0 with Output direction, and the out list comes back holding exactly
            // that one parameter, set to the row count 2.
            table = operations.ExecuteQuery("J2List", out outParams, Operations.CommandType.StoredProcedure, new Parameter("Total", 0, Parameter.Direction.Output));
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(2, outParams.Single().Value);
        }

        [Fact]
        public void RowsBecomeObjectsByPropertyName()
        {
            Operations operations = new Operations(this.standIn.ConnectionString);
            operations.ExecuteNoneQuery("create table J3People (Id integer primary key, Name nvarchar(50), Country int)");
            operations.ExecuteNoneQuery("insert into J3People (Name, Country) values ('Ann', 7), ('Bob', 9)");
            operations.ExecuteNoneQuery("create procedure J3Find @Name nvarchar(50), @Total int output as select * from J3People where Name = @Name; set @Total = (select count(*) from J3People)");
            // Columns map onto Person by property name, and the int Country column becomes a
            // Country object whose Id is the stored number (9 for Bob).
            List<Person> people = operations.ExecuteQueryToList<Person>("select * from J3People order by Id");
            Assert.Equal(new[] { "Ann", "Bob" }, people.Select(p => p.Name));
            Assert.Equal(9, people[1].Country.Id);
            // A query that matches no row gives null instead of throwing.
            Assert.Null(operations.ExecuteQueryToObject<Person>("select * from J3People where Id = 3"));
            List<Parameter> outParams;
            // Name binds the @Name filter and Total receives the count, so the single returned row
            // is Bob, Id 2, while Total still reports both rows.
            Person bob = operations.ExecuteQueryToObject<Person>("J3Find", out outParams, Operations.CommandType.StoredProcedure, new Parameter("Name", "Bob"), new Parameter("Total", 0, Parameter.Direction.Output));
            Assert.Equal(2, bob.Id);
            Assert.Equal(2, outParams.Single().Value);
            people = operations.ExecuteQueryToList<Person>("J3Find", out outParams, Operations.CommandType.StoredProcedure, new Parameter("Name", "Ann"), new Parameter("Total", 0, Parameter.Direction.Output));
            Assert.Equal(7, people.Single().Country.Id);
            Assert.Equal(2, outParams.Single().Value);
        }

        [Fact]
        public void ExecuteNoneQueryReturnsAProceduresOutputParametersDecrypted()
        {
            // The key and true turn encryption on, so Insert stores Name encrypted.
            Operations operations = new Operations(this.standIn.ConnectionString, "j4 key", true);
            operations.ExecuteNoneQuery("create table J4People (Id integer primary key, Name nvarchar(200))");
            operations.Insert("J4People", new Parameter("Name", "Ann"));
            operations.Insert("J4People", new Parameter("Name", "Bob"));
            operations.ExecuteNoneQuery("create procedure J4Last @Total int output, @Last nvarchar(200) output as set @Total = (select count(*) from J4People); select @Last = Name from J4People order by Id");
            List<Parameter> outParams;
            Assert.True(operations.ExecuteNoneQuery("J4Last", out outParams, Operations.CommandType.StoredProcedure, new Parameter("Total", 0, Parameter.Direction.Output), new Parameter("Last", string.Empty, Parameter.Direction.Output)));
            // Values come back in declaration order, with Last as plain "Bob", although the stored
            // text was encrypted.
            Assert.Equal(new object[] { 2, "Bob" }, outParams.Select(p => p.Value));
        }

        [Fact]
        public void ExecuteNoneQueryBuildsTheParametersFromAnObject()
        {
            Operations operations = new Operations(this.standIn.ConnectionString, "j5 key", true);
            operations.ExecuteNoneQuery("create table J5People (Id integer primary key, Name nvarchar(200), Country int)");
            operations.ExecuteNoneQuery("create procedure J5Add @Name nvarchar(200), @Country int, @Id int output as insert into J5People (Name, Country) values (@Name, @Country); set @Id = last_insert_rowid()");
            int newId;
            // Parameters are read from Person's properties, with Country sent as its Id 7, and
            // newId receives the procedure's @Id output.
            Assert.True(operations.ExecuteNoneQuery("J5Add", new Person { Name = "Ann", Country = new Country(7) }, out newId));
            Person stored = operations.ExecuteQueryToObject<Person>("select * from J5People where Id = " + newId);
            Assert.Equal("Ann", stored.Name);
            Assert.Equal(7, stored.Country.Id);
            // The anonymous object has no Country property, and that missing procedure parameter
            // throws an Exception whose message ends with the parameter's name.
            Exception missing = Assert.Throws<Exception>(() => operations.ExecuteNoneQuery("J5Add", new { Name = "Bob" }, out newId));
            Assert.EndsWith("named : Country", missing.Message);
            // A null Country is accepted and is stored as a null column, which reads back as a
            // null Country.
            Assert.True(operations.ExecuteNoneQuery("J5Add", new Person { Name = "Bob" }, out newId));
            Assert.Null(operations.ExecuteQueryToObject<Person>("select * from J5People where Id = " + newId).Country);
        }

        [Fact]
        public void BadCommandsThrow()
        {
            Operations operations = new Operations(this.standIn.ConnectionString);
            Assert.Equal("Command Name can't be null", Assert.Throws<Exception>(() => operations.ExecuteQuery(" ")).Message);
            // A server-side error surfaces as SqlException and is not wrapped in the plain
            // Exception used above.
            Assert.Throws<SqlException>(() => operations.ExecuteQuery("select * from NoSuchTable"));
        }
    }
}
