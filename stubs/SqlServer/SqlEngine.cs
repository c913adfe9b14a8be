// Stand-in for SQL Server: runs the SQL on one in-memory SQLite database shared by all connections, and keeps the
// stored procedures that CREATE PROCEDURE defines, with their parameters in information_schema.parameters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlEngine
    {
        private static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+(?:OR\s+ALTER\s+)?PROC(?:EDURE)?\s+([^\s(]+)(.*?)\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ParameterDeclaration = new Regex(@"^(@\w+)\s+(\w+(?:\s*\([^)]*\))?).*?(\bOUT(?:PUT)?)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Assignment = new Regex(@"^(?:SET|SELECT)\s+(@\w+)\s*=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ChangesRows = new Regex(@"^(?:INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// All connections share one in-memory SQLite database, so tables and procedures vanish
        /// when the process ends, while SQL Server keeps them in its databases.
        /// </summary>
        private readonly SqliteConnection database = new SqliteConnection("Data Source=:memory:");
        private readonly Dictionary<string, Procedure> procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        private readonly object gate = new object();

        public SqlEngine()
        {
            this.database.Open();
            this.Command("attach database ':memory:' as information_schema", null).ExecuteNonQuery();
            // This table holds only four of the columns of SQL Server's
            // INFORMATION_SCHEMA.PARAMETERS view, which also reports columns such as
            // SPECIFIC_SCHEMA and DATA_TYPE.
            this.Command("create table information_schema.parameters (SPECIFIC_NAME nvarchar collate nocase, ORDINAL_POSITION int, PARAMETER_NAME nvarchar, PARAMETER_MODE nvarchar)", null).ExecuteNonQuery();
        }

        /// <summary>Runs a batch: a CREATE PROCEDURE, or statements separated by semicolons with the values bound by name.</summary>
        public void RunBatch(string sql, Dictionary<string, object> values, TokenWriter response)
        {
            // One lock runs the requests of all connections one after another, whereas SQL Server
            // runs them concurrently.
            lock (this.gate)
            {
                Match create = CreateProcedure.Match(sql);
                if (create.Success)
                {
                    this.Define(create);
                    response.Done(TokenWriter.DoneToken, 0, 0, 0);
                    return;
                }
                List<string> statements = Split(sql, ';');
                for (int i = 0; i < statements.Count; i++)
                {
                    this.Run(statements[i], values, response, TokenWriter.DoneToken, i < statements.Count - 1);
                }
                if (statements.Count == 0)
                {
                    response.Done(TokenWriter.DoneToken, 0, 0, 0);
                }
            }
        }

        /// <summary>Runs a stored procedure's statements; then its return status, its output values and DONEPROC.</summary>
        public void CallProcedure(string name, List<RpcParameter> sent, TokenWriter response)
        {
            lock (this.gate)
            {
                Procedure procedure;
                if (!this.procedures.TryGetValue(BareName(name), out procedure))
                {
                    throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
                }
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (Declared declared in procedure.Parameters)
                {
                    RpcParameter given = sent.Find(p => string.Equals(p.Name, declared.Name, StringComparison.OrdinalIgnoreCase));
                    // A parameter the caller leaves out becomes NULL here, whereas SQL Server
                    // rejects the call when that parameter has no default.
                    values[declared.Name] = given != null ? given.Value : DBNull.Value;
                }
                foreach (string statement in procedure.Body)
                {
                    Match assignment = Assignment.Match(statement);
                    if (!assignment.Success)
                    {
                        // Statements go to SQLite as they stand, so T-SQL such as DECLARE, IF or
                        // RETURN, which SQL Server runs, fails here.
                        this.Run(statement, values, response, TokenWriter.DoneInProcToken, true);
                        continue;
                    }
                    using (SqliteDataReader reader = this.Command("select " + assignment.Groups[2].Value, values).ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            values[assignment.Groups[1].Value] = reader.GetValue(0);
                        }
                    }
                }
                // The status is always 0; SQL Server sends the value given by the procedure's
                // RETURN statement.
                response.ReturnStatus(0);
                for (int i = 0; i < sent.Count; i++)
                {
                    Declared output = procedure.Parameters.Find(p => p.Output && string.Equals(p.Name, sent[i].Name, StringComparison.OrdinalIgnoreCase));
                    if (sent[i].Output && output != null)
                    {
                        response.ReturnValue(i, sent[i].Name, TokenWriter.TypeOf(output.Type), values[output.Name]);
                    }
                }
                response.Done(TokenWriter.DoneProcToken, 0, 0, 0);
            }
        }

        private void Run(string statement, Dictionary<string, object> values, TokenWriter response, byte doneToken, bool more)
        {
            int status = more ? 0x01 : 0x00;
            using (SqliteDataReader reader = this.Command(statement, values).ExecuteReader())
            {
                if (reader.FieldCount > 0)
                {
                    int rows = response.ResultSet(reader);
                    response.Done(doneToken, status | 0x10, 0xC1, rows);
                }
                else if (ChangesRows.IsMatch(statement))
                {
                    response.Done(doneToken, status | 0x10, 0xC3, reader.RecordsAffected);
                }
                else
                {
                    response.Done(doneToken, status, 0, 0);
                }
            }
        }

        private void Define(Match create)
        {
            string name = BareName(create.Groups[1].Value);
            string head = create.Groups[2].Value.Trim();
            if (head.StartsWith("(") && head.EndsWith(")"))
            {
                head = head.Substring(1, head.Length - 2);
            }
            Procedure procedure = new Procedure { Body = Split(create.Groups[3].Value, ';') };
            foreach (string part in Split(head, ','))
            {
                Match declaration = ParameterDeclaration.Match(part);
                if (!declaration.Success)
                {
                    throw new InvalidOperationException("Incorrect parameter declaration near '" + part + "'.");
                }
                procedure.Parameters.Add(new Declared { Name = declaration.Groups[1].Value, Type = declaration.Groups[2].Value, Output = declaration.Groups[3].Success });
            }
            this.procedures[name] = procedure;
            Dictionary<string, object> row = new Dictionary<string, object> { { "@name", name } };
            this.Command("delete from information_schema.parameters where SPECIFIC_NAME = @name", row).ExecuteNonQuery();
            for (int i = 0; i < procedure.Parameters.Count; i++)
            {
                row["@position"] = i + 1;
                row["@parameter"] = procedure.Parameters[i].Name;
                row["@mode"] = procedure.Parameters[i].Output ? "INOUT" : "IN";
                this.Command("insert into information_schema.parameters values (@name, @position, @parameter, @mode)", row).ExecuteNonQuery();
            }
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> values)
        {
            SqliteCommand command = this.database.CreateCommand();
            command.CommandText = sql;
            if (values != null)
            {
                foreach (KeyValuePair<string, object> value in values)
                {
                    command.Parameters.AddWithValue(value.Key, value.Value ?? DBNull.Value);
                }
            }
            return command;
        }

        private static string BareName(string name)
        {
            name = name.Replace("[", string.Empty).Replace("]", string.Empty);
            return name.Substring(name.LastIndexOf('.') + 1);
        }

        /// <summary>Splits on the separator outside quotes, brackets and parentheses; drops empty parts.</summary>
        private static List<string> Split(string text, char separator)
        {
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            char closing = '\0';
            int depth = 0;
            foreach (char c in text)
            {
                if (closing != '\0')
                {
                    closing = c == closing ? '\0' : closing;
                }
                else if (c == '\'' || c == '"')
                {
                    closing = c;
                }
                else if (c == '[')
                {
                    closing = ']';
                }
                else if (c == '(' || c == ')')
                {
                    depth += c == '(' ? 1 : -1;
                }
                else if (c == separator && depth == 0)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                    continue;
                }
                part.Append(c);
            }
            parts.Add(part.ToString());
            return parts.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        }

        private class Procedure
        {
            public List<Declared> Parameters { get; } = new List<Declared>();
            public List<string> Body { get; set; }
        }

        private class Declared
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public bool Output { get; set; }
        }
    }
}
