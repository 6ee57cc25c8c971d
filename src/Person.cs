/*
 * Holds one comma-separated input record as typed properties, filled by column position in the
 * parser and read back in the same order by the bulk copy.
 */
using System;

namespace BulkCopyToSqlServer
{
    public class Person
    {
        public int IdReg { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool Gender { get; set; }
        public string Country { get; set; }
        public int Age { get; set; }
        /// <summary>
        /// Stays DateTime.MinValue when the sixth field is missing or not in dd/MM/yyyy form.
        /// </summary>
        public DateTime Date { get; set; }
        public string Id { get; set; }

        public Person()
        {

        }
    }
}
