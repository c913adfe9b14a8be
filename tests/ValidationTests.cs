/*
 * Member marks each property with an AutoValidation rule. With AutoValidat set,
 * ExecuteNoneQuery(procedure, object) checks those rules, and the first failing one throws its
 * ErrorMessage. The final row count of 2 shows that a rejected member inserts nothing, while the
 * valid ones do run the procedure.
 */
using System;
using Xunit;

namespace CaltaRix.Framework.Data.Tests
{
    public class Member
    {
        /// <summary>
        /// The pattern alone would accept an empty string, but the test expects string.Empty to
        /// fail, so without AllowNull an empty value is rejected.
        /// </summary>
        [AutoValidation(Type = AutoValidation.ValidationType.Custom, Expression = "^[A-Za-z]*$", ErrorMessage = "A name of letters is required")]
        public string Name { get; set; }

        /// <summary>
        /// AllowNull lets Age stay unset (Bob passes with no Age), and "12a" fails the Number
        /// check.
        /// </summary>
        [AutoValidation(AllowNull = true, Type = AutoValidation.ValidationType.Number, ErrorMessage = "The age must be a number")]
        public string Age { get; set; }

        /// <summary>
        /// No test sets Nickname, and AllowNull lets the null value pass; the J8Add procedure has
        /// no Nickname parameter.
        /// </summary>
        [AutoValidation(AllowNull = true, Type = AutoValidation.ValidationType.Custom, Expression = "^[a-z]+$", ErrorMessage = "A nickname is of small letters")]
        public string Nickname { get; set; }

        /// <summary>
        /// Country(0) is expected to fail with this message, matching Country.Find, which returns
        /// null for ids of 0 or less.
        /// </summary>
        [AutoValidation(Type = AutoValidation.ValidationType.DataBaseExistence, ErrorMessage = "The country does not exist")]
        public Country Country { get; set; }
    }

    [Collection("stand-in")]
    public class ValidationTests
    {
        private readonly StandIn standIn;

        public ValidationTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void AutoValidationChecksEachMarkedProperty()
        {
            // Validation is switched on here through the property instead of through the config
            // file.
            Operations operations = new Operations(this.standIn.ConnectionString) { AutoValidat = true };
            operations.ExecuteNoneQuery("create table J8Members (Name nvarchar(50), Age nvarchar(10), Country int)");
            operations.ExecuteNoneQuery("create procedure J8Add @Name nvarchar(50), @Age nvarchar(10), @Country int as insert into J8Members values (@Name, @Age, @Country)");
            Assert.True(operations.ExecuteNoneQuery("J8Add", new Member { Name = "Ann", Age = "12", Country = new Country(7) }));
            Assert.True(operations.ExecuteNoneQuery("J8Add", new Member { Name = "Bob", Country = new Country(7) }));
            this.AssertInvalid(operations, new Member { Name = string.Empty, Age = "12", Country = new Country(7) }, "A name of letters is required");
            this.AssertInvalid(operations, new Member { Name = "Ann1", Age = "12", Country = new Country(7) }, "A name of letters is required");
            this.AssertInvalid(operations, new Member { Name = "Ann", Age = "12a", Country = new Country(7) }, "The age must be a number");
            this.AssertInvalid(operations, new Member { Name = "Ann", Age = "12", Country = new Country(0) }, "The country does not exist");
            // Only the two valid members reached the table, and none of the four rejected ones
            // did.
            Assert.Equal(2, operations.ExecuteQuery("select * from J8Members").Rows.Count);
        }

        private void AssertInvalid(Operations operations, Member member, string message)
        {
            // Each invalid member must throw a plain Exception whose message is exactly the
            // attribute's ErrorMessage.
            Assert.Equal(message, Assert.Throws<Exception>(() => operations.ExecuteNoneQuery("J8Add", member)).Message);
        }
    }
}
