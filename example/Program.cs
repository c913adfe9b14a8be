/*
 * Turns each "Name:email" argument into a Person and stores it through the AddPerson procedure,
 * which Main first defines along with the People table. It then prints the id that comes back in
 * the procedure's output parameter. A failure is printed and the loop moves on; at the end, every
 * row of People is read back and printed.
 */
using System;
using CaltaRix.Framework.Data;

namespace Example
{
    public class Person
    {
        public int Id { get; set; }

        /// <summary>
        /// \S matches any text with at least one non-space character, so an empty or all-blank name
        /// fails.
        /// </summary>
        [AutoValidation(Type = AutoValidation.ValidationType.Custom, Expression = @"\S", ErrorMessage = "A person needs a name")]
        public string Name { get; set; }

        /// <summary>
        /// The text needs exactly one @ and no spaces: "a@b" matches, "a@b@c" does not.
        /// </summary>
        [AutoValidation(Type = AutoValidation.ValidationType.Custom, Expression = @"^[^@\s]+@[^@\s]+$", ErrorMessage = "The email is not valid")]
        public string Email { get; set; }
    }

    public static class Program
    {
        /// <summary>
        /// Adds each "Name:email" argument as a person through a stored procedure, then lists the people stored.
        /// </summary>
        public static void Main(string[] args)
        {
            Operations operations = new Operations();
            operations.ExecuteNoneQuery("create table if not exists People (Id integer primary key, Name nvarchar(200), Email nvarchar(200))");
            operations.ExecuteNoneQuery("create or alter procedure AddPerson @Name nvarchar(200), @Email nvarchar(200), @Id int output as insert into People (Name, Email) values (@Name, @Email); set @Id = last_insert_rowid()");
            foreach (string argument in args)
            {
                // The argument is split at the first colon only, so "Ann:a:b" gives the email
                // "a:b"; without a colon, Email stays null.
                string[] parts = argument.Split(':', 2);
                Person person = new Person { Name = parts[0], Email = parts.Length > 1 ? parts[1] : null };
                try
                {
                    int newId;
                    operations.ExecuteNoneQuery("AddPerson", person, out newId);
                    Console.WriteLine("Added " + person.Name + " with id " + newId);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Not added: " + ex.Message);
                }
            }
            foreach (Person person in operations.ExecuteQueryToList<Person>("select Id, Name, Email from People"))
            {
                Console.WriteLine(person.Id + " " + person.Name + " <" + person.Email + ">");
            }
        }
    }
}
