/*
 * Loads a comma-separated text file named in the app settings, turns each nonblank line into a
 * Person and bulk-copies the list into the Person table of the configured database, then prints
 * that table's row count. Main runs the steps in a fixed order: read the whole file, ParseData,
 * then InsertPersonData. The copy uses its own SqlBulkCopy connection, and the count uses a second
 * connection opened through OpenDB.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BulkCopyToSqlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            string strPath = string.Empty;
            string strBufferData = string.Empty;
            string strConnection = string.Empty;
            List<Person> lstPerson = new List<Person>();
            int intNumRows = 0;
            // The AppSettings indexer returns null for a missing key, so ToString then throws
            // NullReferenceException.
            strPath = ConfigurationManager.AppSettings["PathFile"].ToString();
            strConnection = ConfigurationManager.ConnectionStrings["ConnString"].ConnectionString;
            strBufferData = File.ReadAllText(strPath);
            lstPerson = ParseData(strBufferData);
            intNumRows = InsertPersonData(lstPerson, strConnection);
            Console.Write("La cantidad de datos insertados es: " + intNumRows);
        }

        /// <summary>
        /// Parse the string into list
        /// </summary>
        /// <param name="strBuffer"></param>
        /// <returns></returns>
        private static List<Person> ParseData(string strBuffer)
        {
            int intIndex = 0;
            List<Person> lstData = new List<Person>();
            // Splits on CRLF or LF, so no carriage return stays on the last field of a line.
            string[] lstLines = strBuffer.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var item in lstLines)
            {
                // Skips empty lines, such as the one produced by a trailing newline, and lines of
                // only spaces.
                if (!String.IsNullOrWhiteSpace(item))
                {
                    // Fields are split on every comma with no quoting, so a value holding a comma
                    // shifts all later fields; "Ana,Ruiz,true,Peru,30,05/03/1990,X1" gives seven
                    // fields.
                    string[] lstWords = item.Split(',');
                    Person person = new Person();
                    // With fewer than seven fields the remaining properties keep their defaults,
                    // and fields after the seventh go to the default case and are dropped.
                    for (intIndex = 0; intIndex < lstWords.Length; intIndex++)
                    {
                        switch (intIndex)
                        {
                            case 0:
                                person.FirstName = lstWords[intIndex];
                                break;
                            case 1:
                                person.LastName = lstWords[intIndex];
                                break;
                            case 2:
                                // Only "true" or "false" in any case is accepted; other text
                                // throws FormatException, which ends the whole run.
                                person.Gender = Convert.ToBoolean(lstWords[intIndex]);
                                break;
                            case 3:
                                person.Country = lstWords[intIndex];
                                break;
                            case 4:
                                // Throws FormatException for empty or non-numeric text and
                                // OverflowException outside the int range.
                                person.Age = Convert.ToInt32(lstWords[intIndex]);
                                break;
                            case 5:
                                DateTime dtDate;
                                // The return value is ignored, so a failed parse leaves dtDate at
                                // DateTime.MinValue; "05/03/1990" gives 5 March 1990.
                                DateTime.TryParseExact(lstWords[intIndex], "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dtDate);
                                person.Date = dtDate;
                                break;
                            case 6:
                                person.Id = lstWords[intIndex];
                                break;
                            default:
                                break;
                        }
                    }
                    lstData.Add(person);
                }
            }

            return lstData;
        }

        /// <summary>
        /// Insert the data in the person table
        /// </summary>
        /// <param name="lst"></param>
        /// <param name="strConnection"></param>
        /// <returns></returns>
        public static int InsertPersonData(List<Person> lst, string strConnection)
        {
            SqlCommand cmd = new SqlCommand();
            int intNumRows = 0;
            try
            {
                using (SqlBulkCopy sqlBulk = new SqlBulkCopy(strConnection))
                {
                    // Set the number of the rows
                    sqlBulk.BatchSize = lst.Count();

                    // Assign destination table name
                    sqlBulk.DestinationTableName = "Person";

                    // Set number of seconds for the bulk operation
                    sqlBulk.BulkCopyTimeout = 1800;

                    // The columns
                    DataTable dt = new DataTable();
                    // Columns added by name alone have type string, so each value is stored as
                    // text and converted by SQL Server to the destination column type.
                    dt.Columns.Add("firstName");
                    dt.Columns.Add("lastName");
                    dt.Columns.Add("gender");
                    dt.Columns.Add("country");
                    dt.Columns.Add("age");
                    dt.Columns.Add("date");
                    dt.Columns.Add("id");

                    // Maps source columns to destination columns by name, so the table's column
                    // names must match these.
                    sqlBulk.ColumnMappings.Add("firstName", "firstName");
                    sqlBulk.ColumnMappings.Add("lastName", "lastName");
                    sqlBulk.ColumnMappings.Add("gender", "gender");
                    sqlBulk.ColumnMappings.Add("country", "country");
                    sqlBulk.ColumnMappings.Add("age", "age");
                    sqlBulk.ColumnMappings.Add("date", "date");
                    sqlBulk.ColumnMappings.Add("id", "id");

                    foreach (Person p in lst)
                    {
                        // Values are positional and must follow the column order added above.
                        dt.Rows.Add(new object[] { p.FirstName, p.LastName, p.Gender, p.Country, p.Age, p.Date, p.Id });
                    }

                    // Inserting Rows for bulk
                    sqlBulk.WriteToServer(dt);
                }
                // Runs only after WriteToServer has finished, so the count sees the copied rows.
                cmd.Connection = OpenDB(strConnection);
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "Select count(1) from Person;";
                // Counts every row in Person, including rows present before this run.
                intNumRows = Convert.ToInt32(cmd.ExecuteScalar());
                cmd.Connection.Close();
            }
            catch (Exception ex)
            {
                // The new exception keeps the original message and stack trace as text, but not
                // the original exception as inner exception.
                throw new Exception(ex.Message + " " + ex.StackTrace);
            }
            finally
            {
                // Connection is null when the failure came before OpenDB returned; closing an
                // already closed connection has no effect, so the second close after success is
                // harmless.
                if (cmd.Connection != null)
                {
                    cmd.Connection.Close();
                }
            }
            return intNumRows;
        }
        /// <summary>
        /// Returns an opened connection that the caller must close; a SqlException on open is
        /// rethrown as a plain Exception with it as inner exception.
        /// </summary>
        public static SqlConnection OpenDB(string strConnection)
        {
            SqlConnection conn = new SqlConnection(strConnection);
            try
            {
                conn.Open();
            }
            catch(SqlException ex)
            {
                throw new Exception(ex.Message, ex);
            }
            return conn;
        }
    }
}
