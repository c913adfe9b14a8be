/*
 * Provides SQL Server access over ADO.NET. Public methods take command text or a procedure name, a
 * command kind and Parameter values, build a SqlCommand with CommandInitialize, and hand it to
 * private executors. Those executors open a new connection, run the command, map rows or output
 * parameters, and close the connection in a finally block. Settings come from appSettings or from
 * constructor arguments. With AllowEncryption on, string parameter values are TripleDES-encrypted
 * before sending, and strings mapped onto objects or returned as output values are decrypted, so
 * both directions need one key. The generic ExecuteNoneQuery overloads read a procedure's
 * parameter list from information_schema and fill it by reflection from an object's properties.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CaltaRix.Framework.Data
{
    /// <summary>
    /// Holds only the four settings below and keeps no connection or reader between calls: every
    /// command gets its own SqlConnection, which its executor opens and closes.
    /// </summary>
    public class Operations
    {
        /// <summary>
        /// Reads settings from appSettings. The properties still hold their defaults when this
        /// runs, so every guard below passes and every setting is read. Values assigned in an
        /// object initializer are set after this constructor and replace what it loaded.
        /// </summary>
        public Operations()
        {
            // DbConnection is required: a missing key and a blank value each throw, so the object
            // can't be built without a connection string.
            if (string.IsNullOrWhiteSpace(this.ConnectionStirng))
            {
                if (ConfigurationManager.AppSettings["DbConnection"] != null)
                {
                    if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["DbConnection"].ToString()))
                    {
                        this.ConnectionStirng = ConfigurationManager.AppSettings["DbConnection"].ToString();
                    }
                    else
                    {
                        throw new Exception("dbConnection in the app setting don't have value in it");
                    }
                }
                else
                {
                    throw new Exception("Your Configuration File do not have DbConnection setting in the App setting");
                }

            }
            if (!this.AllowEncryption)
            {
                // AllowEncryption is optional. bool.TryParse accepts "true" or "false" in any
                // letter case and sets the out value to false on failure. A missing, blank or
                // unparsable value such as "1" or "yes" therefore leaves encryption off.
                bool allowEncryption = false;
                if (ConfigurationManager.AppSettings["AllowEncryption"] != null)
                {
                    if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["AllowEncryption"].ToString()))
                    {
                        bool.TryParse(ConfigurationManager.AppSettings["AllowEncryption"].ToString(), out allowEncryption);
                    }
                }
                this.AllowEncryption = allowEncryption;

            }
            if (!this.AutoValidat)
            {
                // AutoValidation follows the same rule as AllowEncryption: only a value that
                // parses as true turns on validation in the generic ExecuteNoneQuery overloads.
                bool allowAutoValidation = false;
                if (ConfigurationManager.AppSettings["AutoValidation"] != null && !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["AutoValidation"].ToString()))
                {

                    bool.TryParse(ConfigurationManager.AppSettings["AutoValidation"].ToString(), out allowAutoValidation);
                }
                this.AutoValidat = allowAutoValidation;
            }
            // EncryptionKey is demanded only when encryption came out on. Otherwise it is never
            // read, and the one-argument Encrypt and Decrypt throw if they are called.
            if (this.AllowEncryption)
            {
                if (string.IsNullOrWhiteSpace(this.EncryptionKey))
                {
                    if (ConfigurationManager.AppSettings["EncryptionKey"] != null)
                    {
                        if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["EncryptionKey"].ToString()))
                        {
                            this.EncryptionKey = ConfigurationManager.AppSettings["EncryptionKey"].ToString();
                        }
                        else
                        {
                            throw new Exception("EncryptionKey in the app setting don't have value in it");
                        }
                    }
                    else
                    {
                        throw new Exception("Your Configuration File do not have EncryptionKey in the App setting");
                    }
                }
            }
        }

        /// <summary>
        /// Skips configuration entirely, so AutoValidat stays false unless it is set afterwards.
        /// With allowEncryption true, encryptionKey must be non-blank: Encrypt throws on a blank
        /// key the first time a string value is sent or a string is read back.
        /// </summary>
        public Operations(string connectionString, string encryptionKey = null, bool allowEncryption = false)
        {
            this.ConnectionStirng = connectionString;
            this.EncryptionKey = encryptionKey;
            this.AllowEncryption = allowEncryption;
        }

        /// <summary>
        /// Mirrors System.Data.CommandType and is translated by GetSystemCommandType. Parameters
        /// are bound only for StoredProcedure and Text; with TableDirect, CommandInitialize drops
        /// them.
        /// </summary>
        public enum CommandType
        {
            StoredProcedure,
            Text,
            TableDirect
        }
        /// <summary>
        /// This property check if all properties has an attirbute named AutoValidation and this will be auto valdated when insert in update command
        /// </summary>
        public bool AutoValidat { get; set; }
        /// <summary>
        /// This Will be the ConnectionString for the application
        /// </summary>
        public string ConnectionStirng { get; set; }
        /// <summary>
        /// Say if you want to allow encrption for the strings
        /// </summary>
        public bool AllowEncryption { get; set; }
        /// <summary>
        /// if you allowed Encrption So you must set the key
        /// </summary>
        public string EncryptionKey { get; set; }

        /// <summary>
        /// Execute Query and return the result
        /// </summary>
        /// <param name="command">the command name</param>
        /// <param name="commandType">store procedure or query</param>
        /// <param name="parameters">stored procedure parameters</param>
        /// <returns>Data Table</returns>
        public DataTable ExecuteQuery(string command, CommandType commandType = CommandType.Text, params Parameter[] parameters)
        {
            // A blank command throws before any connection is created. The array goes to the
            // params overload of CommandInitialize. The DataTable holds the raw column values:
            // unlike the object-mapping methods, nothing here is decrypted.
            if (!string.IsNullOrWhiteSpace(command))
            {
                return this.ExecuteQuery(this.CommandInitialize(command, commandType, parameters));
            }
            throw new Exception("Command Name can't be null");
        }

        /// <summary>
        /// Execute Query and return the result
        /// </summary>
        /// <param name="command">the command name</param>
        /// <param name="outPramas">a list of parameters that return from procedure</param>
        /// <param name="commandType">store procedure or query</param>
        /// <param name="parameters">stored procedure parameters</param>
        /// <returns>Data Table</returns>
        public DataTable ExecuteQuery(string command, out List<Parameter> outPramas, CommandType commandType = CommandType.Text, params Parameter[] parameters)
        {
            // outPramas stays null when no parameter has Output direction; then the plain executor
            // runs and the caller gets no list. Any needs a non-null array, which the params form
            // supplies unless null is passed explicitly.
            outPramas = null;
            if (!string.IsNullOrWhiteSpace(command))
            {
                if (parameters.Any(param => param.ParameterDirection == Parameter.Direction.Output))
                {
                    outPramas = new List<Parameter>();
                    // The private overload assigns the out list after the rows are loaded. It
                    // holds each Output parameter's value as the server returned it, decrypted
                    // when the value is a string and encryption is on.
                    return this.ExecuteQuery(this.CommandInitialize(command, commandType, parameters), out outPramas);
                }
                return this.ExecuteQuery(this.CommandInitialize(command, commandType, parameters));
            }
            throw new Exception("Command Name can't be null");
        }

        /// <summary>
        /// Execute a sqlCommand and return result it in to a list
        /// </summary>
        /// <typeparam name="T">
        /// List object type
        /// </typeparam>
        /// <param name="command">the command name</param>
        /// <param name="parameters">the parameters for the command</param>
        /// <returns>List<T></returns>
        public List<T> ExecuteQueryToList<T>(string command, CommandType commandType = CommandType.Text, params Parameter[] parameters)
        {
            if (!string.IsNullOrWhiteSpace(command))
            {
                // Each row is mapped into a new T by ReadSqlDataReader, so T needs a public
                // parameterless constructor. An empty result gives an empty list, not null.
                return this.ExecuteQueryToList<T>(this.CommandInitialize(command, commandType, parameters));
            }
            throw new Exception("Command Name can't be null");
        }

        /// <summary>
        /// Execute a sqlCommand and return result it in to a list
        /// </summary>
        /// <typeparam name="T">
        /// List object type
        /// </typeparam>
        /// <param name="command">the command name</param>
        /// <param name="parameters">the parameters for the command</param>
        /// <param name="outPramas">a list of parameters that return from procedure</param>
        /// <returns>List<T></returns>
        public List<T> ExecuteQueryToList<T>(string command, out List<Parameter> outPramas, CommandType commandType = CommandType.Text, params Parameter[] parameters)
        {
            outPramas = null;
            if (!string.IsNullOrWhiteSpace(command))
            {
                // Same Output-direction switch as the DataTable overload: without an Output
                // parameter, outPramas is null.
                if (parameters.Any(param => param.ParameterDirection == Parameter.Direction.Output))
                {
                    outPramas = new List<Parameter>();
                    return this.ExecuteQueryToList<T>(this.CommandInitialize(command, commandType, parameters), out outPramas);
                }
                return this.ExecuteQueryToList<T>(this.CommandInitialize(command, commandType, parameters));
            }
            throw new Exception("Command Name can't be null");
        }

        /// <summary>
        /// Execute a sqlCommand and return result it in to an object
        /// </summary>
        /// <typeparam name="T">
        /// return object type
        /// </typeparam>
        /// <param name="command">the command name</param>
        /// <param name="parameters">the parameters for the command</param>
        /// <returns>object</returns>
        public T ExecuteQueryToObject<T>(string command, CommandType commandType = CommandType.Text, params Parameter[] parameters)
        {
            if (!string.IsNullOrWhiteSpace(command))
            {
                // Only the first row is mapped and later rows are ignored. No row yields
                // default(T), which is null for a class.
                return this.ExecuteQueryToObject<T>(this.CommandInitialize(command, commandType, parameters));
            }
            throw new Exception("Command Name can't be null");
        }

        /// <summary>
        /// Execute a sqlCommand and return result it in to an object
        /// </summary>
        /// <typeparam name="T">
        /// return object type
        /// </typeparam>
        /// <param name="command">the command name</param>
        /// <param name="parameters">the parameters for the command</param>
        /// <param name="outPramas">a list of parameters that return from procedure</param>
        /// <returns>object</returns>
        public T ExecuteQueryToObject<T>(string command, out List<Parameter> outPramas, CommandType commandType = CommandType.Text, params Parameter[] parameters)
        {
            outPramas = null;
            if (!string.IsNullOrWhiteSpace(command))
            {
                if (parameters.Any(param => param.ParameterDirection == Parameter.Direction.Output))
                {
                    outPramas = new List<Parameter>();
                    return this.ExecuteQueryToObject<T>(this.CommandInitialize(command, commandType, parameters), out outPramas);
                }
                return this.ExecuteQueryToObject<T>(this.CommandInitialize(command, commandType, parameters));
            }
            throw new Exception("Command Name can't be null");
        }

        /// <summary>
        /// Execute none query command for a store procdure with in out parameters build by reflection
        /// </summary>
        public bool ExecuteNoneQuery<T>(string command, T dealWithThisObject)
        {
            // Validation runs before any database call, so a failing property throws with its
            // attribute's ErrorMessage and nothing is sent.
            if (this.AutoValidat)
            {
                this.AutoValidateObject<T>(dealWithThisObject);
            }
            // Looks up the procedure's parameter names and modes in INFORMATION_SCHEMA.PARAMETERS.
            // The name is embedded as a literal with each single quote doubled, so a'b becomes
            // a''b inside the quotes. The rows map onto StoredProcedureParameter by column name,
            // and ReadSqlDataReader leaves that type's strings undecrypted.
            List<StoredProcedureParameter> spParameters = this.ExecuteQueryToList<StoredProcedureParameter>("select PARAMETER_NAME, PARAMETER_MODE from information_schema.parameters where specific_name='" + (command ?? string.Empty).Replace("'", "''") + "'");
            List<Parameter> parameters = new List<Parameter>();
            // With no rows, because the procedure takes no parameters or the name matched no
            // routine, the procedure still runs with an empty parameter list.
            if (spParameters != null && spParameters.Count > 0)
            {
                // Each schema row adds exactly one Parameter, named after the property it was read
                // from. SetupParameters throws if the object lacks a matching property.
                foreach (StoredProcedureParameter p in spParameters)
                {
                    this.SetupParameters<T>(dealWithThisObject, parameters, p);
                }
            }
            // The parameters are a List, so the list overload of CommandInitialize binds them. The
            // result is true whenever execution returns; a failure surfaces as an exception, not
            // as false.
            return this.ExecuteNoneQuery(this.CommandInitialize(command, CommandType.StoredProcedure, parameters));
        }

        /// <summary>
        /// Execute none query command for a store procedure with in out parameters build by reflection
        /// </summary>
        public bool ExecuteNoneQuery<T>(string command, T dealWithThisObject, out List<Parameter> outParams)
        {
            if (this.AutoValidat)
            {
                this.AutoValidateObject<T>(dealWithThisObject);
            }
            List<StoredProcedureParameter> spParameters = this.ExecuteQueryToList<StoredProcedureParameter>("select PARAMETER_NAME, PARAMETER_MODE from information_schema.parameters where specific_name='" + (command ?? string.Empty).Replace("'", "''") + "'");
            List<Parameter> parameters = new List<Parameter>();
            outParams = new List<Parameter>();
            if (spParameters != null && spParameters.Count > 0)
            {
                foreach (StoredProcedureParameter p in spParameters)
                {
                    // INOUT rows become Output-direction parameters in SetupParameters.
                    // SetupParameters runs first, so a missing property fails with its descriptive
                    // message before the lookup on the next line.
                    if (p.PARAMETER_MODE == "INOUT")
                    {
                        this.SetupParameters<T>(dealWithThisObject, parameters, p);
                        outParams.Add(new Parameter(p.PARAMETER_NAME.Remove(0, 1), dealWithThisObject.GetType().GetProperty(p.PARAMETER_NAME.Remove(0, 1)).GetValue(dealWithThisObject), Parameter.Direction.Output));
                    }
                    else
                    {
                        this.SetupParameters<T>(dealWithThisObject, parameters, p);
                    }
                }
            }
            // The executor assigns outParams from the executed command: one entry per
            // Output-direction parameter, named without the leading @, carrying the value the
            // procedure wrote back.
            return this.ExecuteNoneQuery(this.CommandInitialize(command, CommandType.StoredProcedure, parameters), out outParams);
        }

        /// <summary>
        /// Execute none query command for a store procedure with in out parameters build by reflection
        /// </summary>
        public bool ExecuteNoneQuery<T>(string command, T dealWithThisObject, out int paramter)
        {
            if (this.AutoValidat)
            {
                this.AutoValidateObject<T>(dealWithThisObject);
            }
            // paramter stays 0 when the procedure has no INOUT parameter or returns NULL in the
            // first one.
            paramter = 0;
            List<StoredProcedureParameter> spParameters = this.ExecuteQueryToList<StoredProcedureParameter>("select PARAMETER_NAME, PARAMETER_MODE from information_schema.parameters where specific_name='" + (command ?? string.Empty).Replace("'", "''") + "'");
            List<Parameter> parameters = new List<Parameter>();
            List<Parameter> outParams = new List<Parameter>();
            if (spParameters != null && spParameters.Count > 0)
            {
                foreach (StoredProcedureParameter p in spParameters)
                {
                    if (p.PARAMETER_MODE == "INOUT")
                    {
                        this.SetupParameters<T>(dealWithThisObject, parameters, p);
                        outParams.Add(new Parameter(p.PARAMETER_NAME.Remove(0, 1), dealWithThisObject.GetType().GetProperty(p.PARAMETER_NAME.Remove(0, 1)).GetValue(dealWithThisObject), Parameter.Direction.Output));
                    }
                    else
                    {
                        this.SetupParameters<T>(dealWithThisObject, parameters, p);
                    }
                }
            }
            bool result = this.ExecuteNoneQuery(this.CommandInitialize(command, CommandType.StoredProcedure, parameters), out outParams);
            if (result == true)
            {
                // Only the first Output entry counts, in the order of the command's parameter
                // collection. Its value is turned into text and parsed, so an output of 42 gives
                // 42, while text such as "42.5" makes int.Parse throw a FormatException. With
                // encryption on, a string output has already been decrypted by this point.
                if (outParams != null && outParams.Count > 0 && outParams[0].Value != DBNull.Value)
                {
                    paramter = int.Parse(outParams[0].Value.ToString());
                }
            }
            return result;

        }

        /// <summary>
        /// Execute none query command for a store procdure
        /// </summary>
        public bool ExecuteNoneQuery(string command, CommandType commandType = CommandType.Text, params Parameter[] parameters)
        {
            // Runs ExecuteNonQuery and reports true. The affected-row count is discarded, so a
            // statement that touches no rows still returns true.
            if (!string.IsNullOrWhiteSpace(command))
            {
                return this.ExecuteNoneQuery(this.CommandInitialize(command, commandType, parameters));
            }
            throw new Exception("Command Name can't be null");
        }

        /// <summary>
        /// Execute none query command for a store procedure 
        /// </summary>
        public bool ExecuteNoneQuery(string command, out List<Parameter> outPramas, CommandType commandType = CommandType.Text, params Parameter[] parameters)
        {
            // Same Output-direction switch as the query overloads: without an Output parameter,
            // outPramas is null and the plain executor runs.
            outPramas = null;
            if (!string.IsNullOrWhiteSpace(command))
            {
                if (parameters.Any(param => param.ParameterDirection == Parameter.Direction.Output))
                {
                    outPramas = new List<Parameter>();
                    return this.ExecuteNoneQuery(this.CommandInitialize(command, commandType, parameters), out outPramas);
                }
                return this.ExecuteNoneQuery(this.CommandInitialize(command, commandType, parameters));
            }
            throw new Exception("Command Name can't be null");
        }

        /// <summary>
        /// Delete Row or Multi rows from a table
        /// </summary>
        /// <param name="tableName">
        /// the name of the table
        /// </param>
        /// <param name="whereColumnName">
        /// the column u are using it in the where clause
        /// </param>
        /// <param name="whereValue">
        /// the value that you want to delete
        /// </param>
        /// <returns>bool</returns>
        public bool Delete(string tableName, string whereColumnName, object whereValue)
        {
            // result is never changed, so the method either returns true or throws.
            bool result = true;
            try
            {
                // Table and column names go into the SQL text as given, so they must be valid
                // identifiers, bracketed if they contain spaces; only the value is a parameter. A
                // null whereValue becomes DBNull, and "= NULL" matches no rows under SQL Server's
                // default ANSI_NULLS setting. The value is never encrypted here, even with
                // AllowEncryption on.
                SqlCommand cmd = new SqlCommand(string.Format(" delete from {0} where {1} = @whereValue", tableName, whereColumnName), new SqlConnection(this.ConnectionStirng));
                cmd.Parameters.AddWithValue("@whereValue", whereValue ?? DBNull.Value);
                this.ExecuteNoneQuery(cmd);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Insert new row to a table
        /// </summary>
        /// <param name="tableName">the name of the table</param>
        /// <param name="parameters">the parameters for the insert command</param>
        /// <returns>bool</returns>
        public bool Insert(string tableName, params Parameter[] parameters)
        {
            string values = string.Empty;
            string fields = string.Empty;
            bool result = true;
            try
            {
                SqlCommand cmd = new SqlCommand();
                // Each parameter gets a positional placeholder (@p0, @p1 and so on), so column
                // names never need to be valid parameter names.
                if (parameters != null && parameters.Length > 0)
                {
                    int index = 0;
                    foreach (Parameter parameter in parameters)
                    {
                        string paramName = "@p" + index++;
                        // Both lists are built with a trailing comma and space, which the
                        // Substring calls remove. For Name and Age the pieces become " Name,  Age"
                        // and " @p0,  @p1", giving Insert into T ( Name,  Age) values ( @p0,
                        // @p1);. With no parameters both lists stay empty and SQL Server rejects
                        // the statement.
                        fields += string.Format(" {0} ", parameter.Name + ",");
                        values += string.Format(" {0}, ", paramName);
                        // String values are encrypted when encryption is on, so the column must
                        // hold the Base64 text, which is longer than the plain text. Other values
                        // pass through unchanged, and null becomes DBNull.
                        if (parameter.Value is string && this.AllowEncryption)
                        {
                            cmd.Parameters.AddWithValue(paramName, this.Encrypt(parameter.Value.ToString()));
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(paramName, parameter.Value ?? DBNull.Value);
                        }
                    }
                    values = values.Substring(0, values.Length - 2);
                    fields = fields.Substring(0, fields.Length - 2);
                }
                cmd.CommandText = string.Format("Insert into {0} ({1}) values ({2});", tableName, fields, values);
                cmd.Connection = new SqlConnection(this.ConnectionStirng);
                this.ExecuteNoneQuery(cmd);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Update Row or Multi Rows values
        /// </summary>
        /// <param name="tableName">the name of the table</param>
        /// <param name="whereColumnName">the name of the column using it in where clause</param>
        /// <param name="whereValue">if the column is withe varchar then u must assign 'value' , if the column u are using with int then u must assign the int value</param>
        /// <param name="parameters">the parameters for the update command</param>
        /// <returns>bool</returns>
        public bool Update(string tableName, string whereColumnName, object whereValue, params Parameter[] parameters)
        {
            string values = string.Empty;
            bool result = true;
            try
            {
                SqlCommand cmd = new SqlCommand();
                if (parameters != null && parameters.Length > 0)
                {
                    int index = 0;
                    foreach (Parameter parameter in parameters)
                    {
                        string paramName = "@p" + index++;
                        // Builds "column = @pN" pairs; for Name and Age the trimmed text is " Name
                        // = @p0,  Age = @p1". With no parameters the set clause is empty and SQL
                        // Server rejects the statement.
                        values += string.Format(" {0} = {1}, ", parameter.Name, paramName);
                        if (parameter.Value is string && this.AllowEncryption)
                        {
                            cmd.Parameters.AddWithValue(paramName, this.Encrypt(parameter.Value.ToString()));
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(paramName, parameter.Value ?? DBNull.Value);
                        }
                    }
                    values = values.Substring(0, values.Length - 2);

                }
                // whereValue has its own parameter name, which can't clash with any @pN. It is
                // bound as a parameter and compared as given, so quotes around a string become
                // part of the value. It is not encrypted.
                cmd.Parameters.AddWithValue("@whereValue", whereValue ?? DBNull.Value);
                cmd.CommandText = string.Format("update {0} set {1} where {2} = @whereValue;", tableName, values, whereColumnName);
                cmd.Connection = new SqlConnection(this.ConnectionStirng);
                this.ExecuteNoneQuery(cmd);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Encrypt data by using TripleDESCryptoServiceProvider with the default key
        /// </summary>
        /// <param name="data">the data that you want to encrypt it</param>
        /// <returns>encrypted data</returns>
        public string Encrypt(string data)
        {
            // Uses the configured key and throws when that key is blank. A null data string makes
            // UTF8 GetBytes throw.
            if (!string.IsNullOrWhiteSpace(this.EncryptionKey))
            {
                return this.DefaultEncrypt(data, this.EncryptionKey);
            }
            throw new Exception(" Encryption key can't be null ");
        }

        /// <summary>
        /// Encrypt data by using TripleDESCryptoServiceProvider with a new key
        /// </summary>
        /// <param name="data">the data that you want to encrypt it</param>
        /// <param name="key">the key</param>
        /// <returns>encrypted data</returns>
        public string Encrypt(string data, string key)
        {
            // Takes the key as given, without the blank check that the one-argument overload
            // makes. Text encrypted here decrypts only with the same key.
            return this.DefaultEncrypt(data, key);
        }

        /// <summary>
        /// decrypt date that was encrypted with the default key
        /// </summary>
        /// <param name="data">the data that you want to dercypt</param>
        /// <returns>decrptyed data</returns>
        public string Decrypt(string data)
        {
            // The input must be text produced by Encrypt with the configured key.
            if (!string.IsNullOrWhiteSpace(this.EncryptionKey))
            {
                return this.DefaultDecrypt(data, this.EncryptionKey);
            }
            throw new Exception(" Encryption key can't be null ");
        }

        /// <summary>
        /// decrypt date that was encrypted with the custom key
        /// </summary>
        /// <param name="data">the data that you want to dercypt</param>
        /// <param name="key">the key</param>
        /// <returns>decrptyed data</returns>
        public string Decrypt(string data, string key)
        {
            return this.DefaultDecrypt(data, key);
        }


        #region Encryption methods
        /// <summary>
        /// Reverses DefaultEncrypt: it derives the key the same way, then decodes the Base64 text
        /// and decrypts it as one final block.
        /// </summary>
        private string DefaultDecrypt(string data, string key)
        {
            byte[] results;
            UTF8Encoding utf8 = new UTF8Encoding();
            MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();
            // The key text is UTF-8 encoded and hashed with MD5, giving 16 bytes, which TripleDES
            // uses as a two-part key. Any key string, of any length, thus yields a valid key, and
            // the same string always yields the same key.
            byte[] tdesKey = hashProvider.ComputeHash(utf8.GetBytes(key));
            TripleDESCryptoServiceProvider tdesAlgorithm = new TripleDESCryptoServiceProvider();
            tdesAlgorithm.Key = tdesKey;
            // ECB uses no IV, so the same plaintext and key always give the same ciphertext. This
            // lets an encrypted value sent as a parameter equal an encrypted value stored earlier.
            tdesAlgorithm.Mode = CipherMode.ECB;
            // PKCS7 pads to the next multiple of 8 bytes and always adds at least one byte. 5
            // bytes of UTF-8 become 8 bytes and 12 Base64 characters; 8 bytes become 16 bytes and
            // 24 characters.
            tdesAlgorithm.Padding = PaddingMode.PKCS7;

            // Text that is not Base64, such as a value stored before encryption was turned on,
            // throws a FormatException here. A wrong key usually fails the padding check with a
            // CryptographicException.
            byte[] dataToDecrypt = Convert.FromBase64String(data);


            try
            {
                ICryptoTransform decryptor = tdesAlgorithm.CreateDecryptor();
                results = decryptor.TransformFinalBlock(dataToDecrypt, 0,
                                                        dataToDecrypt.Length);
            }
            finally
            {

                // Runs even when decryption throws, releasing the algorithm and hash objects.
                tdesAlgorithm.Clear();
                hashProvider.Clear();
            }

            return utf8.GetString(results);
        }

        /// <summary>
        /// Text is UTF-8 encoded, so non-ASCII characters survive the round trip. The result is
        /// returned as Base64 so it can be stored in a text column.
        /// </summary>
        private string DefaultEncrypt(string data, string key)
        {
            byte[] results;
            UTF8Encoding utf8 = new UTF8Encoding();
            MD5CryptoServiceProvider hashProvider = new MD5CryptoServiceProvider();
            byte[] tdesKey = hashProvider.ComputeHash(utf8.GetBytes(key));
            TripleDESCryptoServiceProvider tdesAlgorithm = new TripleDESCryptoServiceProvider();
            tdesAlgorithm.Key = tdesKey;
            tdesAlgorithm.Mode = CipherMode.ECB;
            tdesAlgorithm.Padding = PaddingMode.PKCS7;

            byte[] dataToEncrypt = utf8.GetBytes(data);
            try
            {
                ICryptoTransform encryptor = tdesAlgorithm.CreateEncryptor();
                results = encryptor.TransformFinalBlock(dataToEncrypt, 0,
                                                        dataToEncrypt.Length);
            }
            finally
            {

                tdesAlgorithm.Clear();
                hashProvider.Clear();
            }
            return Convert.ToBase64String(results);

        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds a command from a List of parameters, for the generic ExecuteNoneQuery overloads.
        /// It does the same as the array overload below. The connection is created but not opened;
        /// each executor opens it.
        /// </summary>
        private SqlCommand CommandInitialize(string command, CommandType commandType = CommandType.StoredProcedure, List<Parameter> parameters = null)
        {
            SqlCommand cmd = new SqlCommand();
            if (commandType == CommandType.StoredProcedure || commandType == CommandType.Text)
            {
                if (parameters != null)
                {
                    if (parameters.Count > 0)
                    {
                        foreach (Parameter param in parameters)
                        {
                            SqlParameter sqlParam = new SqlParameter();
                            // Only values whose runtime type is string are encrypted; numbers,
                            // dates and nulls pass through. A null Value is not turned into
                            // DBNull.Value here, and ADO.NET treats a null Value as a parameter
                            // with no value supplied.
                            if (this.AllowEncryption)
                            {
                                if (param.Value is string)
                                {
                                    sqlParam.Value = this.Encrypt(param.Value.ToString());
                                }
                                else
                                {
                                    sqlParam.Value = param.Value;
                                }
                            }
                            else
                            {
                                sqlParam.Value = param.Value;
                            }
                            sqlParam.ParameterName = param.Name;
                            // Any direction other than Output becomes Input; no other ADO.NET
                            // direction is produced here.
                            sqlParam.Direction = param.ParameterDirection == Parameter.Direction.Output ? ParameterDirection.Output : ParameterDirection.Input;
                            cmd.Parameters.Add(sqlParam);
                        }
                    }
                }
            }
            cmd.CommandType = this.GetSystemCommandType(commandType);
            // A new SqlConnection is created for every command; ADO.NET pooling reuses physical
            // connections for equal connection strings.
            cmd.Connection = new SqlConnection(this.ConnectionStirng);
            cmd.CommandText = command;
            return cmd;
        }

        /// <summary>
        /// Array counterpart of the List overload above, used by every public method that takes
        /// params Parameter[]. A change to binding or encryption has to be made in both.
        /// </summary>
        private SqlCommand CommandInitialize(string command, CommandType commandType = CommandType.StoredProcedure, params Parameter[] parameters)
        {
            SqlCommand cmd = new SqlCommand();
            if (commandType == CommandType.StoredProcedure || commandType == CommandType.Text)
            {
                if (parameters != null)
                {
                    if (parameters.Length > 0)
                    {
                        foreach (Parameter item in parameters)
                        {
                            SqlParameter param = new SqlParameter();
                            if (this.AllowEncryption)
                            {
                                if (item.Value is string)
                                {
                                    param.Value = this.Encrypt(item.Value.ToString());
                                }
                                else
                                {
                                    param.Value = item.Value;
                                }
                            }
                            else
                            {
                                param.Value = item.Value;
                            }
                            param.ParameterName = item.Name;
                            param.Direction = item.ParameterDirection == Parameter.Direction.Output ? ParameterDirection.Output : ParameterDirection.Input;
                            cmd.Parameters.Add(param);
                        }
                    }
                }
            }
            cmd.CommandType = this.GetSystemCommandType(commandType);
            cmd.Connection = new SqlConnection(this.ConnectionStirng);
            cmd.CommandText = command;
            return cmd;
        }

        /// <summary>
        /// Translates this class's enum to ADO.NET's. Any value outside the three, such as a cast
        /// integer, falls back to Text.
        /// </summary>
        private System.Data.CommandType GetSystemCommandType(CommandType commandtype)
        {
            switch (commandtype)
            {
                case Operations.CommandType.StoredProcedure:
                    return System.Data.CommandType.StoredProcedure;
                case Operations.CommandType.TableDirect:
                    return System.Data.CommandType.TableDirect;
                case Operations.CommandType.Text:
                    return System.Data.CommandType.Text;
                default:
                    return System.Data.CommandType.Text;
            }
        }

        /// <summary>
        /// Opens the connection only when it is Closed. CommandBehavior.CloseConnection ties the
        /// connection to the reader, and the finally block closes the connection whether loading
        /// succeeded or threw. command.Connection must be set, which CommandInitialize always does.
        /// </summary>
        private DataTable ExecuteQuery(SqlCommand command)
        {
            try
            {
                DataTable dt = null;
                if (command != null)
                {
                    if (command.Connection.State == ConnectionState.Closed)
                    {
                        command.Connection.Open();
                    }
                    SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                    if (reader != null)
                    {
                        dt = new DataTable();
                        dt.Load(reader);
                    }
                    return dt;
                }
                // Reached only for a null command; the finally block then does nothing.
                throw new Exception("null command");
            }
            finally
            {
                if (command != null)
                {
                    if (command.Connection != null)
                    {
                        if (command.Connection.State == ConnectionState.Open)
                        {
                            command.Connection.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works like the overload above, but also returns the values of Output-direction
        /// parameters after the rows are loaded.
        /// </summary>
        private DataTable ExecuteQuery(SqlCommand command, out List<Parameter> outParams)
        {
            try
            {
                DataTable dt = null;
                if (command != null)
                {
                    if (command.Connection.State == ConnectionState.Closed)
                    {
                        command.Connection.Open();
                    }
                    SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                    if (reader != null)
                    {
                        dt = new DataTable();
                        dt.Load(reader);
                    }
                    // The list is created only on success; if an exception occurs, the caller gets
                    // no out value.
                    outParams = new List<Parameter>();
                    foreach (SqlParameter param in command.Parameters)
                    {
                        if (param.Direction == ParameterDirection.Output)
                        {
                            // String outputs are decrypted when encryption is on, so a procedure
                            // must return Base64 ciphertext in those outputs or Decrypt throws.
                            // Other values, including DBNull, are copied as they are.
                            if (this.AllowEncryption)
                            {
                                if (param.Value is string)
                                {
                                    outParams.Add(new Parameter(param.ParameterName, this.Decrypt(param.Value.ToString())));
                                }
                                else
                                {
                                    outParams.Add(new Parameter(param.ParameterName, param.Value));
                                }
                            }
                            else
                            {
                                outParams.Add(new Parameter(param.ParameterName, param.Value));
                            }
                        }
                    }
                    return dt;
                }
                throw new Exception("null command");
            }
            finally
            {
                if (command != null)
                {
                    if (command.Connection != null)
                    {
                        if (command.Connection.State == ConnectionState.Open)
                        {
                            command.Connection.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first public property carrying PrimaryKey (inherited attributes count) and
        /// returns its value; throws when no property is marked. If more than one property is
        /// marked, the one chosen depends on GetProperties order, which .NET does not specify.
        /// </summary>
        private object GetPrimaryKeyValueFromObject(object subObject)
        {
            if (subObject.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(PrimaryKey), true).Length != 0).FirstOrDefault() == null)
            {
                throw new Exception(" No priamry key was set for " + subObject.GetType().FullName);
            }
            string primaryKeyName = subObject.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(PrimaryKey), true).Length != 0).FirstOrDefault().Name;
            return subObject.GetType().GetProperty(primaryKeyName).GetValue(subObject);
        }

        /// <summary>
        /// Creates an instance of the object's base type only to find which of its properties
        /// carries PrimaryKey, then reads that property from the object itself. The base type needs
        /// a public parameterless constructor and can't be abstract. SetupParameters uses this when
        /// the runtime type derives from a class in another namespace.
        /// </summary>
        private object GetPrimaryKeyValueFromSubObject(object subObject)
        {
            object baseInstance = Activator.CreateInstance(subObject.GetType().BaseType);
            if (baseInstance.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(PrimaryKey), true).Length != 0).FirstOrDefault() == null)
            {
                throw new Exception(" No priamry key was set for " + subObject.GetType().FullName);
            }
            string primaryKeyName = baseInstance.GetType().GetProperties().Where(p => p.GetCustomAttributes(typeof(PrimaryKey), true).Length != 0).FirstOrDefault().Name;
            return subObject.GetType().GetProperty(primaryKeyName).GetValue(subObject);
        }

        /// <summary>
        /// Reads every row into a new T. The reader is not closed explicitly; the finally block
        /// closes the connection.
        /// </summary>
        private List<T> ExecuteQueryToList<T>(SqlCommand command)
        {
            try
            {
                if (command != null)
                {
                    List<T> list = new List<T>();
                    if (command.Connection.State == ConnectionState.Closed)
                    {
                        command.Connection.Open();
                    }
                    SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);

                    while (reader.Read())
                    {
                        list.Add(this.ReadSqlDataReader<T>(reader));
                    }
                    return list;
                }
                throw new Exception("null command");
            }
            finally
            {
                if (command != null)
                {
                    if (command.Connection != null)
                    {
                        if (command.Connection.State == ConnectionState.Open)
                        {
                            command.Connection.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks each public property of the static type T against its AutoValidation attributes
        /// and throws an Exception carrying the attribute's ErrorMessage on the first failure.
        /// Otherwise it returns true, a result the callers ignore. Each value is read from the
        /// object's runtime type by property name.
        /// </summary>
        private bool AutoValidateObject<T>(T checkIsObject)
        {
            PropertyInfo[] pros = typeof(T).GetProperties();
            foreach (PropertyInfo p in pros)
            {
                object[] attrs = p.GetCustomAttributes(true);
                if (attrs != null && attrs.Length > 0)
                {
                    foreach (var attr in attrs)
                    {
                        object checkedValue = checkIsObject.GetType().GetProperty(p.Name).GetValue(checkIsObject);
                        if (attr is AutoValidation)
                        {
                            AutoValidation validationParameter = attr as AutoValidation;
                            // With AllowNull false, null fails, and so does an empty or
                            // whitespace-only string such as "  ". With AllowNull true, those
                            // values go on to the type check, which skips nulls.
                            if (!validationParameter.AllowNull)
                            {

                                if (checkedValue is string)
                                {
                                    if (string.IsNullOrWhiteSpace(checkedValue.ToString()))
                                        throw new Exception(validationParameter.ErrorMessage);
                                }
                                else if (checkedValue == null)
                                {
                                    throw new Exception(validationParameter.ErrorMessage);
                                }
                            }
                            // Number accepts any value whose text parses as a decimal under the
                            // current culture: 12.5 passes where the culture uses a period, and
                            // "12a" fails.
                            switch (validationParameter.Type)
                            {
                                case AutoValidation.ValidationType.Number:
                                    decimal number;
                                    if (checkedValue != null && !decimal.TryParse(checkedValue.ToString(), out number))
                                    {
                                        throw new Exception(validationParameter.ErrorMessage);
                                    }
                                    break;
                                case AutoValidation.ValidationType.Custom:
                                    // Regex.IsMatch finds a match anywhere in the text unless the
                                    // pattern is anchored: \d+ accepts "a1", while ^\d+$ does not.
                                    if (checkedValue != null && !Regex.IsMatch(checkedValue.ToString(), validationParameter.Expression))
                                    {
                                        throw new Exception(validationParameter.ErrorMessage);
                                    }
                                    break;
                                // Runs only when the property's declared type has a public
                                // constructor taking an int and the value is not null. The value's
                                // PrimaryKey property is read, and the first public method marked
                                // DataBaseExistence is invoked by name with that key. A null
                                // return fails validation.
                                case AutoValidation.ValidationType.DataBaseExistence:
                                    Type subObjectType = p.PropertyType;
                                    if (subObjectType.GetConstructor(new Type[] { typeof(int) }) != null)
                                    {
                                        if (checkedValue != null)
                                        {
                                            string primaryKeyName = string.Empty;
                                            if (checkedValue.GetType().GetProperties().Where(pp => pp.GetCustomAttributes(typeof(PrimaryKey), true).Length != 0).FirstOrDefault() != null)
                                            {
                                                primaryKeyName = checkedValue.GetType().GetProperties().Where(pp => pp.GetCustomAttributes(typeof(PrimaryKey), true).Length != 0).FirstOrDefault().Name;
                                            }
                                            if (string.IsNullOrWhiteSpace(primaryKeyName))
                                            {
                                                throw new Exception("No Primary Key was set for " + checkedValue.GetType().FullName);
                                            }
                                            string dataBaseExistenceMethodName = string.Empty;
                                            object primaryKeyValue = checkedValue.GetType().GetProperty(primaryKeyName).GetValue(checkedValue);
                                            if (checkedValue.GetType().GetMethods().Where(pp => pp.GetCustomAttributes(typeof(DataBaseExistence), true).Length != 0).FirstOrDefault() != null)
                                            {
                                                dataBaseExistenceMethodName = checkedValue.GetType().GetMethods().Where(pp => pp.GetCustomAttributes(typeof(DataBaseExistence), true).Length != 0).FirstOrDefault().Name;
                                            }
                                            if (!string.IsNullOrWhiteSpace(dataBaseExistenceMethodName))
                                            {
                                                if (checkedValue.GetType().InvokeMember(dataBaseExistenceMethodName, BindingFlags.InvokeMethod, Type.DefaultBinder, checkedValue, new object[] { primaryKeyValue }) == null)
                                                {
                                                    throw new Exception(validationParameter.ErrorMessage);
                                                }
                                            }
                                            else
                                            {
                                                throw new Exception("No Data Base Existence Key was for  " + checkedValue.GetType().FullName);
                                            }
                                        }
                                    }

                                    break;
                            }
                        }
                    }
                }

            }
            return true;
        }

        /// <summary>
        /// List form with output parameters; the out list is built only after every row has been
        /// read.
        /// </summary>
        private List<T> ExecuteQueryToList<T>(SqlCommand command, out List<Parameter> outParams)
        {
            try
            {
                if (command != null)
                {
                    List<T> list = new List<T>();
                    if (command.Connection.State == ConnectionState.Closed)
                    {
                        command.Connection.Open();
                    }
                    SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                    while (reader.Read())
                    {
                        list.Add(this.ReadSqlDataReader<T>(reader));
                    }
                    // SqlClient fills output parameter values only once the reader is closed, so
                    // this Close must come before command.Parameters is read. With
                    // CloseConnection, it also closes the connection.
                    reader.Close();
                    outParams = new List<Parameter>();
                    foreach (SqlParameter param in command.Parameters)
                    {
                        if (param.Direction == ParameterDirection.Output)
                        {
                            if (this.AllowEncryption)
                            {
                                if (param.Value is string)
                                {
                                    outParams.Add(new Parameter(param.ParameterName, this.Decrypt(param.Value.ToString())));
                                }
                                else
                                {
                                    outParams.Add(new Parameter(param.ParameterName, param.Value));
                                }
                            }
                            else
                            {
                                outParams.Add(new Parameter(param.ParameterName, param.Value));
                            }
                        }
                    }
                    return list;
                }
                throw new Exception("null command");
            }
            finally
            {
                if (command != null)
                {
                    if (command.Connection != null)
                    {
                        if (command.Connection.State == ConnectionState.Open)
                        {
                            command.Connection.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns from inside the loop on the first row, and the finally block still runs and
        /// closes the connection. default(T) comes back when there are no rows.
        /// </summary>
        private T ExecuteQueryToObject<T>(SqlCommand command)
        {
            try
            {
                if (command != null)
                {

                    if (command.Connection.State == ConnectionState.Closed)
                    {
                        command.Connection.Open();
                    }
                    SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);

                    while (reader.Read())
                    {
                        return this.ReadSqlDataReader<T>(reader);
                    }
                    return default(T);
                }
                throw new Exception("null command");
            }
            finally
            {
                if (command != null)
                {
                    if (command.Connection != null)
                    {
                        if (command.Connection.State == ConnectionState.Open)
                        {
                            command.Connection.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads at most one row, keeping default(T) when there is none, then collects the output
        /// parameters.
        /// </summary>
        private T ExecuteQueryToObject<T>(SqlCommand command, out List<Parameter> outParams)
        {
            try
            {
                if (command != null)
                {
                    if (command.Connection.State == ConnectionState.Closed)
                    {
                        command.Connection.Open();
                    }
                    SqlDataReader reader = command.ExecuteReader(CommandBehavior.CloseConnection);
                    T result = default(T);
                    if (reader.Read())
                    {
                        result = this.ReadSqlDataReader<T>(reader);
                    }
                    // Closing the reader here, before command.Parameters is read, is what makes
                    // the output values available; with the reader still open they would not be
                    // filled.
                    reader.Close();
                    outParams = new List<Parameter>();
                    foreach (SqlParameter param in command.Parameters)
                    {
                        if (param.Direction == ParameterDirection.Output)
                        {
                            if (this.AllowEncryption)
                            {
                                if (param.Value is string)
                                {
                                    outParams.Add(new Parameter(param.ParameterName, this.Decrypt(param.Value.ToString())));
                                }
                                else
                                {
                                    outParams.Add(new Parameter(param.ParameterName, param.Value));
                                }
                            }
                            else
                            {
                                outParams.Add(new Parameter(param.ParameterName, param.Value));
                            }
                        }
                    }
                    return result;
                }
                throw new Exception("null command");
            }
            finally
            {
                if (command != null)
                {
                    if (command.Connection != null)
                    {
                        if (command.Connection.State == ConnectionState.Open)
                        {
                            command.Connection.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a T with its parameterless constructor and fills each public property whose name
        /// matches a result column. Properties with no column, or with a database NULL, keep their
        /// defaults.
        /// </summary>
        private T ReadSqlDataReader<T>(SqlDataReader reader)
        {
            T retVal = Activator.CreateInstance<T>();
            PropertyInfo[] properties = typeof(T).GetProperties();

            for (int i = 0; i < properties.Length; i++)
            {
                if (this.ColumnExists(reader, properties[i].Name))
                {
                    if (reader[properties[i].Name] != DBNull.Value)
                    {
                        // Types in the System namespace, such as string, int, DateTime and
                        // Nullable<int>, receive the column value directly through a SetProperty
                        // call, so the column's .NET type has to suit the property.
                        if (properties[i].PropertyType.Namespace == "System")
                        {
                            if (reader[properties[i].Name] is string)
                            {
                                // String columns are decrypted when encryption is on, except for
                                // StoredProcedureParameter, whose rows come from the schema query
                                // and were never encrypted. For any other row type with encryption
                                // on, every mapped string column must hold Base64 ciphertext.
                                if (this.AllowEncryption && typeof(T) != typeof(StoredProcedureParameter))
                                {
                                    typeof(T).InvokeMember(properties[i].Name, BindingFlags.Default | BindingFlags.SetProperty, null, retVal, new object[] { this.Decrypt(reader[properties[i].Name].ToString()) });
                                }
                                else
                                {
                                    typeof(T).InvokeMember(properties[i].Name, BindingFlags.Default | BindingFlags.SetProperty, null, retVal, new object[] { reader[properties[i].Name].ToString() });
                                }
                            }
                            else
                            {
                                typeof(T).InvokeMember(properties[i].Name, BindingFlags.Default | BindingFlags.SetProperty, null, retVal, new object[] { reader[properties[i].Name] });
                            }
                        }
                        else
                        {
                            // Other property types are built with a constructor taking the column
                            // value's runtime type: for an int column holding 5, a type with a
                            // public int constructor gets an instance built from 5. This matches
                            // the int constructor that the DataBaseExistence check looks for.
                            // Without such a constructor the property keeps its default, which
                            // includes enums declared outside the System namespace.
                            Type propertyType = properties[i].PropertyType;
                            if (propertyType.GetConstructor(new Type[] { reader[properties[i].Name].GetType() }) != null)
                            {
                                object defaultInstance = Activator.CreateInstance(propertyType, new object[] { reader[properties[i].Name] });
                                typeof(T).InvokeMember(properties[i].Name, BindingFlags.Default | BindingFlags.SetProperty, null, retVal, new object[] { defaultInstance });
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Looks for the column by filtering the reader's schema table, which has one row per
        /// result column, on its ColumnName field. It runs once per property for every row read.
        /// </summary>
        private bool ColumnExists(SqlDataReader reader, string columnName)
        {
            if (reader != null && !string.IsNullOrWhiteSpace(columnName))
            {
                reader.GetSchemaTable().DefaultView.RowFilter = "ColumnName= '" + columnName + "'";
                return (reader.GetSchemaTable().DefaultView.Count > 0);
            }
            return false;
        }

        /// <summary>
        /// Runs the command once and returns true when it completes. The finally block closes the
        /// connection on success or failure.
        /// </summary>
        private bool ExecuteNoneQuery(SqlCommand command)
        {
            try
            {
                if (command != null)
                {
                    if (command.Connection.State == ConnectionState.Closed)
                    {
                        command.Connection.Open();
                    }
                    command.ExecuteNonQuery();
                    return true;
                }
                throw new Exception("null command");
            }
            finally
            {
                if (command != null)
                {
                    if (command.Connection != null)
                    {
                        if (command.Connection.State == ConnectionState.Open)
                        {
                            command.Connection.Close();
                        }
                    }
                }
            }
        }

        private void SetupParameters<T>(T dealWithThisObject, List<Parameter> parameters, StoredProcedureParameter storedProcedureParameter)
        {
            if (storedProcedureParameter.PARAMETER_MODE == "INOUT")
            {
                var p = dealWithThisObject.GetType().GetProperty(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1));
                if (p != null)
                {
                    // A property whose type lies outside the System namespace and whose value is
                    // not null is sent as the referenced object's primary key, not as the object.
                    // For an Order whose Customer property has a PrimaryKey Id of 7, parameter
                    // @Customer gets 7. A null reference falls to the else branch and is sent as a
                    // null Value.
                    if (dealWithThisObject.GetType().GetProperty(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1)).PropertyType.Namespace != "System" && p.GetValue(dealWithThisObject) != null)
                    {
                        object subObject = dealWithThisObject.GetType().GetProperty(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1)).GetValue(dealWithThisObject);
                        // When the runtime type derives from a class in a different namespace, the
                        // primary key is located on the base type; otherwise it is located on the
                        // type itself.
                        if (subObject.GetType().BaseType != typeof(object) && subObject.GetType().Namespace != subObject.GetType().BaseType.Namespace)
                        {
                            object primaryKeyValue = this.GetPrimaryKeyValueFromSubObject(subObject);
                            parameters.Add(new Parameter(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1), primaryKeyValue, Parameter.Direction.Output));
                        }
                        else
                        {
                            object primaryKeyValue = this.GetPrimaryKeyValueFromObject(subObject);
                            parameters.Add(new Parameter(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1), primaryKeyValue, Parameter.Direction.Output));
                        }
                    }
                    else
                    {
                        // The property value, whatever its type, becomes the parameter value
                        // unencrypted here; CommandInitialize encrypts it later if it is a string
                        // and encryption is on.
                        parameters.Add(new Parameter(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1), dealWithThisObject.GetType().GetProperty(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1)).GetValue(dealWithThisObject), Parameter.Direction.Output));
                    }
                }
                else
                {
                    throw new Exception("The Object " + dealWithThisObject.GetType().FullName + " do not has a Property named : " + storedProcedureParameter.PARAMETER_NAME.Remove(0, 1));
                }
            }
            else
            {
                var p = dealWithThisObject.GetType().GetProperty(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1));

                if (p != null)
                {
                    // Same reference-to-key rule as the INOUT branch, for parameters sent as
                    // input.
                    if (dealWithThisObject.GetType().GetProperty(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1)).PropertyType.Namespace != "System" && p.GetValue(dealWithThisObject) != null)
                    {
                        object subObject = dealWithThisObject.GetType().GetProperty(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1)).GetValue(dealWithThisObject);
                        if (subObject.GetType().BaseType != typeof(object) && subObject.GetType().Namespace != subObject.GetType().BaseType.Namespace)
                        {
                            object primaryKeyValue = this.GetPrimaryKeyValueFromSubObject(subObject);
                            parameters.Add(new Parameter(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1), primaryKeyValue));
                        }
                        else
                        {
                            object primaryKeyValue = this.GetPrimaryKeyValueFromObject(subObject);
                            parameters.Add(new Parameter(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1), primaryKeyValue));
                        }
                    }
                    else
                    {

                        parameters.Add(new Parameter(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1), dealWithThisObject.GetType().GetProperty(storedProcedureParameter.PARAMETER_NAME.Remove(0, 1)).GetValue(dealWithThisObject)));
                    }
                }
                else
                {
                    throw new Exception("The Object " + dealWithThisObject.GetType().FullName + " do not has a proprty named : " + storedProcedureParameter.PARAMETER_NAME.Remove(0, 1));
                }
            }
        }

        /// <summary>
        /// Runs the command, then reads every Output-direction parameter. No reader is involved, so
        /// the values are present as soon as ExecuteNonQuery returns. String outputs are decrypted
        /// when encryption is on, and the list is created only after execution succeeds.
        /// </summary>
        private bool ExecuteNoneQuery(SqlCommand command, out List<Parameter> outParams)
        {
            try
            {
                if (command != null)
                {
                    if (command.Connection.State == ConnectionState.Closed)
                    {
                        command.Connection.Open();
                    }
                    command.ExecuteNonQuery();
                    outParams = new List<Parameter>();
                    foreach (SqlParameter param in command.Parameters)
                    {
                        if (param.Direction == ParameterDirection.Output)
                        {
                            if (this.AllowEncryption)
                            {
                                if (param.Value is string)
                                {
                                    outParams.Add(new Parameter(param.ParameterName, this.Decrypt(param.Value.ToString())));
                                }
                                else
                                {
                                    outParams.Add(new Parameter(param.ParameterName, param.Value));
                                }
                            }
                            else
                            {
                                outParams.Add(new Parameter(param.ParameterName, param.Value));
                            }
                        }
                    }
                    return true;
                }
                throw new Exception("null command");
            }
            finally
            {
                if (command != null)
                {
                    if (command.Connection != null)
                    {
                        if (command.Connection.State == ConnectionState.Open)
                        {
                            command.Connection.Close();
                        }
                    }
                }
            }
        }

        #endregion

    }
}
