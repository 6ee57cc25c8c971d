using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace BulkCopyToSqlServer.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// The delegate is bound once, when the class initializes, so renaming ParseData or
        /// changing its signature makes every test in the class fail.
        /// </summary>
        static readonly Func<string, List<Person>> Parse = typeof(Program)
            .GetMethod("ParseData", BindingFlags.NonPublic | BindingFlags.Static)
            .CreateDelegate<Func<string, List<Person>>>();

        static string Show(Person p) => $"{p.FirstName}|{p.LastName}|{p.Gender}|{p.Country}|{p.Age}|{p.Date:yyyy-MM-dd}|{p.Id}";

        [Fact]
        public void MainLoadsTheFileIntoTheStandInAndPrintsTheCount()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "people.txt"), "Ana,Lopez,True,Chile,34,15/03/1990,A1\r\nLuis,Perez,False,Peru,41,02/11/1983,A2\r\n");
            File.WriteAllText(Path.Combine(dir, "app.config"), $"<configuration><appSettings><add key='PathFile' value='{dir}/people.txt' /></appSettings>"
                + "<connectionStrings><add name='ConnString' connectionString='Data Source=127.0.0.1,14330;User ID=app;Password=app;Connect Timeout=5' /></connectionStrings></configuration>");
            // This is set before Main runs, so the program reads its path and connection string
            // from this temporary app.config.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.Combine(dir, "app.config"));
            // From the test output folder (for example tests/bin/Debug/<framework>/), four levels
            // up reach the folder that holds src/Person.sql.
            var schema = Path.Combine(AppContext.BaseDirectory, "../../../../src/Person.sql");
            new Thread(() => Assembly.Load("SqlServer").EntryPoint.Invoke(null, [new[] { "14330", schema }])) { IsBackground = true }.Start();
            // This waits up to ten seconds for a connection to succeed; SpinUntil returns false on
            // timeout rather than throwing, so a server that never starts shows up as a failure in
            // Main.
            SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.1", 14330).Dispose(); return true; } catch (SocketException) { return false; } }, 10000);
            var output = new StringWriter();
            Console.SetOut(output);
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [new string[0]]);
            Assert.Contains("La cantidad de datos insertados es: 2", output.ToString());
        }

        [Fact]
        public void InsertEndsInAnExceptionWhenNoServerListens()
        {
            var people = Parse("Ana,Lopez,True,Chile,34,15/03/1990,A1");
            // Nothing listens on 14331. Assert.Throws passes only for exactly Exception, not for a
            // subtype.
            Assert.Throws<Exception>(() => Program.InsertPersonData(people, "Data Source=127.0.0.1,14331;User ID=app;Password=app;Connect Timeout=2"));
        }

        [Fact]
        public void LfAndCrlfGiveTheSamePersons()
        {
            const string lf = "Ana,Lopez,True,Chile,34,15/03/1990,A1\nLuis,Perez,False,Peru,41,02/11/1983,A2\n";
            var expected = new[] { "Ana|Lopez|True|Chile|34|1990-03-15|A1", "Luis|Perez|False|Peru|41|1983-11-02|A2" };
            Assert.Equal(expected, Parse(lf).ConvertAll(Show));
            Assert.Equal(expected, Parse(lf.Replace("\n", "\r\n")).ConvertAll(Show));
        }

        [Fact]
        public void EmptyAndSpaceOnlyLinesAreSkipped()
        {
            Assert.Single(Parse("\n   \nAna,Lopez,True,Chile,34,15/03/1990,A1\n\n"));
        }

        [Fact]
        public void FieldsAreTakenByPosition()
        {
            var people = Parse("Ana,Lopez\nLuis,Perez,False,Peru,41,02/11/1983,A2,extra,more");
            // Missing fields keep their defaults: false, a null country, age 0, DateTime.MinValue
            // (shown as 0001-01-01) and an empty Id. Fields after the seventh are ignored.
            Assert.Equal("Ana|Lopez|False||0|0001-01-01|", Show(people[0]));
            Assert.Null(people[0].Country);
            Assert.Equal("Luis|Perez|False|Peru|41|1983-11-02|A2", Show(people[1]));
        }

        [Fact]
        public void DateNotInDayMonthYearBecomesMinValue()
        {
            Assert.Equal(DateTime.MinValue, Parse("Ana,Lopez,True,Chile,34,1990-03-15,A1")[0].Date);
            var culture = CultureInfo.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar by default, so this passes only if 15/03/1990
            // is read as a Gregorian date whatever the current culture is.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try { Assert.Equal(new DateTime(1990, 3, 15), Parse("Ana,Lopez,True,Chile,34,15/03/1990,A1")[0].Date); }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void BadGenderOrAgeStopsTheLoad()
        {
            // An unreadable bool or int throws and stops the whole parse, instead of skipping the
            // line the way a bad date is tolerated.
            Assert.Throws<FormatException>(() => Parse("Ana,Lopez,Yes,Chile,34,15/03/1990,A1"));
            Assert.Throws<FormatException>(() => Parse("Ana,Lopez,True,Chile,old,15/03/1990,A1"));
        }
    }
}
