/*
 * xUnit tests that call Service1's web methods against the folder and database that ServerFolder
 * lays down, and compare the answers. xUnit builds a new instance for each test, so the field
 * initializers rebuild the folder before each test's own Service1 is made. Keys are passed either
 * bare or with ServerFolder.Key appended, to check both acceptance and refusal. Refusals and SQL
 * errors come back as strings prefixed "##E##": as one-element arrays from list methods and as
 * plain strings from the others. Where a method writes to the database, the test reads the result
 * back through ServerFolder.Scalar.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DrabeRo;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The thread culture is captured at construction, before the service exists, so Dispose
        /// can put it back.
        /// </summary>
        readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        /// <summary>
        /// Field initializers run in textual order, so the settings and database exist before
        /// Service1 is constructed on the next line.
        /// </summary>
        readonly ServerFolder server = new ServerFolder();
        readonly Service1 service = new Service1();

        public void Dispose()
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }

        [Fact]
        public void PingAnswersOkToItsKeyOnly()
        {
            Assert.Equal("OK", service.Ping("##13hYq"));
            Assert.Equal("NOTOK", service.Ping("YOUR_PING_KEY"));
        }

        [Fact]
        public void GetWebServiceVersionAnswersTwoToItsKeyOnly()
        {
            Assert.Equal(2, service.GetWebServiceVersion("##y6XuL"));
            // Appending the server key here turns the answer into -1, so this method takes its key
            // bare.
            Assert.Equal(-1, service.GetWebServiceVersion("##y6XuL" + ServerFolder.Key));
        }

        [Fact]
        public void GetAllDatabaseConnectionsListsThoseShownInTheClient()
        {
            // Only databases shown in the client are listed, so the hidden Archive entry is left
            // out. A different key gives an empty list, not an error string.
            Assert.Equal(new[] { "Main" }, service.GetAllDatabaseConnections("##0aC63"));
            Assert.Empty(service.GetAllDatabaseConnections("##0aC64"));
        }

        /// <summary>
        /// The rows show that the user name match ignores case and that surrounding spaces in the
        /// password are still accepted. A user whose list lacks Main gets NOACCESS, and a key
        /// without the server key gets WRONGKEY before the user is checked.
        /// </summary>
        [Theory]
        [InlineData("##6gBz9" + ServerFolder.Key, "Main", "BOSS", "secret", "ADMIN")]
        [InlineData("##6gBz9" + ServerFolder.Key, "Main", "anna", " pw ", "ACCESS")]
        [InlineData("##6gBz9" + ServerFolder.Key, "Main", "olle", "pw", "NOACCESS")]
        [InlineData("##6gBz9" + ServerFolder.Key, "Main", "anna", "pw2", "WRONGPASS")]
        [InlineData("##6gBz9" + ServerFolder.Key, "Main", "nobody", "pw", "NOUSER")]
        [InlineData("##6gBz9", "Main", "anna", "pw", "WRONGKEY")]
        public void TestUserAnswersForTheUser(string key, string database, string userName, string password, string answer)
        {
            Assert.Equal(answer, service.TestUser(key, database, userName, password));
        }

        [Fact]
        public void SearchCustomersFindsActiveCustomersByNameNumberOrOrganisationNumber()
        {
            const string key = "##j7mN1" + ServerFolder.Key;

            // "a" also occurs in customers 3 and 4, but they are left out: one has Active 'False',
            // the other Inactivated 'True'. Each hit reads as name|number|organisation number.
            Assert.Equal(new[] { "Alfa Bygg|1001|556677-1", "Beta Data|1002|556677-2" }, service.SearchCustomers(key, "a", "", false, "Main", "anna", "pw"));
            // "77-2" matches only inside customer 2's organisation number, so the search matches
            // substrings of that column too.
            Assert.Equal(new[] { "Beta Data|1002|556677-2" }, service.SearchCustomers(key, "77-2", "", false, "Main", "anna", "pw"));
            Assert.Equal(new[] { "Alfa Bygg|1001|556677-1" }, service.SearchCustomers(key, "1001", "", false, "Main", "anna", "pw"));
        }

        [Fact]
        public void SearchCustomersNarrowsToAGroupsActiveMembersAndToTheUsersAssignedCustomers()
        {
            const string key = "##j7mN1" + ServerFolder.Key;

            // Group Gold holds customers 1 and 2, but customer 1's membership is inactive, so only
            // customer 2 is returned.
            Assert.Equal(new[] { "Beta Data|1002|556677-2" }, service.SearchCustomers(key, "", "Gold", false, "Main", "anna", "pw"));
            // With the assigned flag set, only customer 1 remains, since its assigned reference
            // carries the calling user's name.
            Assert.Equal(new[] { "Alfa Bygg|1001|556677-1" }, service.SearchCustomers(key, "", "", true, "Main", "anna", "pw"));
            // This user has no OurReference row, so the assigned search answers with an error
            // instead of an empty list.
            Assert.Equal(new[] { "##E##NOASSIGNEDUSER" }, service.SearchCustomers(key, "", "", true, "Main", "eva", "pw"));
        }

        [Fact]
        public void GetCustomerReturnsTheCustomerWithItsCompany()
        {
            // Filling the list date and note makes the last three fields of the customer row
            // non-empty.
            server.Execute("UPDATE Customer SET ListDateTimeFrom = @p0, ListNote = 'Call' WHERE CustomerID = 1", new DateTime(2026, 12, 24, 10, 30, 0));

            // Two different column = value conditions that select the same row must give identical
            // arrays.
            string[] customer = service.GetCustomer("##j7mN1" + ServerFolder.Key, " Customer.CustomerNumber = '1001'", "Main", "anna", "pw");
            Assert.Equal(customer, service.GetCustomer("##j7mN1" + ServerFolder.Key, " Customer.Name = 'Alfa Bygg' AND City = 'Lund'", "Main", "anna", "pw"));

            // The row has 32 fields: company name first, then the IDs, number, organisation number
            // and name; City sits at index 9.
            Assert.Equal(32, customer.Length);
            Assert.Equal(new[] { "Acme AB", "1", "1", "1001", "556677-1", "Alfa Bygg" }, customer.Take(6));
            Assert.Equal("Lund", customer[9]);
            Assert.Equal(new[] { "False", "False", "False", "False" }, customer.Skip(25).Take(4));
            // The list dates in the culture of BIN\EEset_Simple.bin; 2100-01-01 is blank.
            Assert.Equal(new[] { "2026-12-24 10:30:00", "", "Call" }, customer.Skip(29));
        }

        [Fact]
        public void GetCustomerAnswersNoResultAndLogsAnSqlError()
        {
            const string key = "##j7mN1" + ServerFolder.Key;

            Assert.Equal(new[] { "##E##NORESULT" }, service.GetCustomer(key, " Customer.CustomerNumber = '9999'", "Main", "anna", "pw"));
            // Only column = value conditions are taken.
            Assert.Equal(new[] { "##E##NORESULT" }, service.GetCustomer(key, " Customer.CustomerNumber LIKE '100%'", "Main", "anna", "pw"));

            // An unknown column makes SQLite fail, and the SQLite message is returned after the
            // "##E##" prefix.
            string[] error = service.GetCustomer(key, " NoSuchColumn = 1", "Main", "anna", "pw");

            Assert.StartsWith("##E##", error[0]);
            Assert.Contains("no such column: NoSuchColumn", error[0]);
            // The log holds strings written one after another: the first is skipped, the second
            // names the source, and the third is the message.
            using (BinaryReader log = new BinaryReader(File.OpenRead(Path.Combine(server.Folder, "BIN", "ErrorLog.bin"))))
            {
                log.ReadString();
                Assert.Equal("Web Service", log.ReadString());
                // Substring(5) drops the five-character "##E##" prefix, so the log holds the bare
                // SQLite message.
                Assert.Equal(error[0].Substring(5), log.ReadString());
            }
        }

        [Fact]
        public void UpdateValueSetsTheColumnAndRecordsTheOldValue()
        {
            Assert.Equal("OK", service.UpdateValue("##bQqW8" + ServerFolder.Key, "1", "City", "Malmö", "Main", "anna", "pw"));

            Assert.Equal("Malmö", server.Scalar("SELECT City FROM Customer WHERE CustomerID = 1"));
            // The database is fresh, so this update's History row is the first one and gets
            // HistoryID 1, which the next check uses.
            Assert.Equal("Customer|1|anna|True", server.Scalar("SELECT TableName || '|' || TableID || '|' || UserCreated || '|' || Active FROM History"));
            // The old value "Lund" has four characters, so it lands in the 30-size text table.
            Assert.Equal("1|City|Lund", server.Scalar("SELECT HistoryID || '|' || ColumnName || '|' || Value FROM HistoryNvarchar30"));
        }

        [Fact]
        public void UpdateValueRefusesAUserWithoutTheRightToChangeCustomers()
        {
            // The user may open Main but has ChangeCustomers false, so nothing changes and no
            // History row is written.
            Assert.Equal("##E##NOACCESS", service.UpdateValue("##bQqW8" + ServerFolder.Key, "1", "City", "Malmö", "Main", "eva", "pw"));

            Assert.Equal("Lund", server.Scalar("SELECT City FROM Customer WHERE CustomerID = 1"));
            Assert.Equal("0", server.Scalar("SELECT COUNT(*) FROM History"));
        }

        [Fact]
        public void UpdateValueRecordsListFlagsInHistoryBoolean()
        {
            // ListFinalised is a flag, so its old value goes to HistoryBoolean and none of the
            // text history tables gets a row.
            Assert.Equal("OK", service.UpdateValue("##bQqW8" + ServerFolder.Key, "2", "ListFinalised", "True", "Main", "boss", "secret"));

            Assert.Equal("True", server.Scalar("SELECT ListFinalised FROM Customer WHERE CustomerID = 2"));
            Assert.Equal("ListFinalised|False", server.Scalar("SELECT ColumnName || '|' || Value FROM HistoryBoolean"));
            Assert.Equal("0", server.Scalar("SELECT COUNT(*) FROM HistoryNvarchar30"));
        }

        /// <summary>
        /// The table chosen is the smallest one whose size exceeds the old value's length, and an
        /// empty value gets its own table. For example, 29 goes to the 30 table, but 30 goes to the
        /// 100 table.
        /// </summary>
        [Theory]
        [InlineData(0, "HistoryNvarchar0")]
        [InlineData(29, "HistoryNvarchar30")]
        [InlineData(30, "HistoryNvarchar100")]
        [InlineData(100, "HistoryNvarchar300")]
        [InlineData(300, "HistoryNvarchar2000")]
        [InlineData(2000, "HistoryNvarchar4000")]
        public void UpdateValueChoosesTheHistoryTableByTheOldValuesLength(int length, string table)
        {
            server.Execute("UPDATE Customer SET Other = @p0 WHERE CustomerID = 1", new string('x', length));

            service.UpdateValue("##bQqW8" + ServerFolder.Key, "1", "Other", "new", "Main", "anna", "pw");

            // Checking length(Value) confirms that the whole old value was stored, not a cut-off
            // part.
            Assert.Equal(length.ToString(), server.Scalar("SELECT length(Value) FROM " + table));
        }

        [Fact]
        public void UpdateValueReturnsAnSqlErrorForAnUnknownColumn()
        {
            string answer = service.UpdateValue("##bQqW8" + ServerFolder.Key, "1", "NoSuchColumn", "x", "Main", "anna", "pw");

            Assert.StartsWith("##E##", answer);
            Assert.Contains("NoSuchColumn", answer);
        }

        [Fact]
        public void GetAllCustomerGroupsListsTheActiveGroups()
        {
            // Group Old is seeded with Active 'False', so only Gold is listed.
            Assert.Equal(new[] { "Gold" }, service.GetAllCustomerGroups("##KB01t" + ServerFolder.Key, "Main", "anna", "pw"));
        }

        [Fact]
        public void CheckForNewCommandReturnsTheUsersRecentCommandThenSetsAllInactive()
        {
            // The rows are a 5-second-old command and a 60-second-old command for the caller, plus
            // a recent command for another user.
            server.Execute("INSERT INTO Command (CommandString, DateCreated, UserCreated) VALUES ('OPEN 1001', @p0, 'anna'), ('OLD', @p1, 'anna'), ('OTHER', @p0, 'boss')",
                DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(-60));

            Assert.Equal("OPEN 1001", service.CheckForNewCommand("##L34q0" + ServerFolder.Key, "Main", "anna", "pw"));

            // Afterwards none of the caller's commands is active, the old one included, while the
            // other user's command stays active: the result reads 0|1.
            Assert.Equal("0|1", server.Scalar("SELECT SUM(Active = 'True' AND UserCreated = 'anna') || '|' || SUM(Active = 'True') FROM Command"));
            Assert.Equal("", service.CheckForNewCommand("##L34q0" + ServerFolder.Key, "Main", "anna", "pw"));
        }

        [Fact]
        public void CheckForNewCommandPassesOverCommandsOlderThanThirtySeconds()
        {
            // At 31 seconds old the command is just past the 30-second window, so nothing is
            // returned.
            server.Execute("INSERT INTO Command (CommandString, DateCreated, UserCreated) VALUES ('OLD', @p0, 'anna')", DateTime.Now.AddSeconds(-31));

            Assert.Equal("", service.CheckForNewCommand("##L34q0" + ServerFolder.Key, "Main", "anna", "pw"));
        }

        [Fact]
        public void KeyedMethodsRefuseAKeyWithoutTheServerKey()
        {
            // Each method refuses in its own return shape: one-element arrays for list methods,
            // plain strings for the others.
            Assert.Equal(new[] { "##E##WRONGKEY" }, service.SearchCustomers("##j7mN1", "", "", false, "Main", "anna", "pw"));
            Assert.Equal(new[] { "##E##WRONGKEY" }, service.GetCustomer("##j7mN1", " 1 = 1", "Main", "anna", "pw"));
            Assert.Equal("##E##WRONGKEY", service.UpdateValue("##bQqW8", "1", "City", "x", "Main", "anna", "pw"));
            Assert.Equal(new[] { "##E##WRONGKEY" }, service.GetAllCustomerGroups("##KB01t", "Main", "anna", "pw"));
            Assert.Equal("##E##WRONGKEY", service.CheckForNewCommand("##L34q0", "Main", "anna", "pw"));
        }

        /// <summary>
        /// "PW" is refused against "pw", so the password match is case-sensitive. An unknown
        /// database gives NODATABASE even for the admin user.
        /// </summary>
        [Theory]
        [InlineData("anna", "PW", "Main", "##E##WRONGPASSWORD")]
        [InlineData("nobody", "pw", "Main", "##E##NOUSER")]
        [InlineData("olle", "pw", "Main", "##E##NOACCESS")]
        [InlineData("boss", "secret", "Nowhere", "##E##NODATABASE")]
        public void MethodsRefuseAUserThatCheckUserRefuses(string userName, string password, string database, string answer)
        {
            Assert.Equal(new[] { answer }, service.GetAllCustomerGroups("##KB01t" + ServerFolder.Key, database, userName, password));
            Assert.Equal(answer, service.CheckForNewCommand("##L34q0" + ServerFolder.Key, database, userName, password));
        }

        [Fact]
        public void MethodsAnswerWhenTheRegistryNamesNoServerFolder()
        {
            // The key that Service1 opens, as it opens it: Mono keeps one per name in the process.
            RegistryKey install = Registry.ClassesRoot.OpenSubKey("TeldeLio.Install\\", true);
            // The Folder value is removed so the lookup of the server folder finds nothing. The
            // finally block restores it, since the later tests share this process's registry.
            install.DeleteValue("Folder");
            try
            {
                Assert.Equal("WRONGKEY", service.TestUser("##6gBz9" + ServerFolder.Key, "Main", "anna", "pw"));
            }
            finally
            {
                install.SetValue("Folder", server.Folder);
            }
        }

        [Theory]
        [InlineData(1, "NOACCESS")]
        [InlineData(6, "NOACCESS")]
        [InlineData(9, "ACCESS")]
        public void OlderSettingsFilesReadOnlyTheBlocksOfTheirVersion(int packetVersion, string annaAnswer)
        {
            // Before version 7 users have no database list, before 10 every database is shown.
            ServerFolder older = new ServerFolder(packetVersion);
            // A new Service1 is built after the older settings have overwritten the shared folder,
            // so it reads that version.
            Service1 olderService = new Service1();

            Assert.Equal(new[] { "Main", "Archive" }, olderService.GetAllDatabaseConnections("##0aC63"));
            // Only from version 7 on is the user's database list read: at versions 1 and 6 the
            // user is refused, and at version 9 Main is found.
            Assert.Equal(annaAnswer, olderService.TestUser("##6gBz9" + ServerFolder.Key, "Main", "anna", "pw"));
            // The admin answer is the same at every version tested.
            Assert.Equal("ADMIN", olderService.TestUser("##6gBz9" + ServerFolder.Key, "Main", "boss", "secret"));
        }
    }
}
