/*
 * Builds a fresh server folder for each test. The constructor wipes and recreates one fixed
 * folder, creates Main.db from schema.sql plus seed rows, and then writes settings naming four
 * users and two databases. Execute and Scalar each open their own SQLite connection to that file,
 * so a test can seed rows before it calls the service and read back what the service wrote.
 */
using System;
using System.IO;
using Mono.Data.Sqlite;
using ServerSettings;

namespace Tests
{
    /// <summary>
    /// A server folder as the server program leaves it: settings written by the stand-in, and a
    /// database made from the shipped schema with a few customers, groups and commands. It is laid
    /// anew in one folder, since Mono's registry keeps the first folder that a process reads.
    /// </summary>
    class ServerFolder
    {
        /// <summary>
        /// Tests append this to a method's key. The settings carry it, and keyed methods are
        /// expected to refuse any key that lacks it.
        /// </summary>
        public const string Key = "K1";
        /// <summary>
        /// Every instance in a run uses the same path, so building a second ServerFolder deletes
        /// the first one's database.
        /// </summary>
        public readonly string Folder = Path.Combine(TestSupport.Root, "server");
        public readonly string Database;

        public ServerFolder(int packetVersion = 15)
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(Folder);
            // This must be set before the Execute call below, because Execute connects to this
            // file.
            Database = Path.Combine(Folder, "Main.db");
            string schema = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql");
            // Flags are seeded as the text 'True' or 'False'. Customers 1 and 2 each have an
            // assigned reference. Customer 3 is inactive and customer 4 is inactivated. Group 1
            // holds customer 2 actively and customer 1 inactively.
            Execute(File.ReadAllText(schema) +
                "INSERT INTO Company (CompanyID, Name) VALUES (1, 'Acme AB');" +
                "INSERT INTO OurReference (OurReferenceID, UserName) VALUES (1, 'anna'), (2, 'boss');" +
                "INSERT INTO Customer (CustomerID, CompanyID, CustomerNumber, OrganisationNumber, Name, City, AssignedOurReferenceID) VALUES" +
                " (1, 1, '1001', '556677-1', 'Alfa Bygg', 'Lund', 1), (2, 1, '1002', '556677-2', 'Beta Data', 'Ystad', 2);" +
                "INSERT INTO Customer (CustomerID, CompanyID, CustomerNumber, Name, Active, Inactivated) VALUES" +
                " (3, 1, '2001', 'Gamma Hem', 'False', 'False'), (4, 1, '2002', 'Delta Hem', 'True', 'True');" +
                "INSERT INTO CustomerGroup (CustomerGroupID, Name, Active) VALUES (1, 'Gold', 'True'), (2, 'Old', 'False');" +
                "INSERT INTO CustomerGroupPost (CustomerGroupID, CustomerID, Active) VALUES (1, 2, 'True'), (1, 1, 'False');");

            // The Archive entry is hidden from clients and its file is never created. One user may
            // use both databases but may not change customers.
            new Settings
            {
                PacketVersion = packetVersion,
                Key = Key,
                Culture = "sv-SE",
                Users =
                {
                    new User { Name = "boss", Password = "secret", Admin = true },
                    new User { Name = "anna", Password = "pw", Databases = new[] { "Main" } },
                    new User { Name = "eva", Password = "pw", Databases = new[] { "Archive", "Main" }, ChangeCustomers = false },
                    new User { Name = "olle", Password = "pw", Databases = new[] { "Archive" } }
                },
                Databases =
                {
                    new Database { Name = "Main", FileName = Database },
                    new Database { Name = "Archive", FileName = Path.Combine(Folder, "Archive.db"), ShowInClient = false }
                }
            }.Write(Folder);
        }

        public void Execute(string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Database))
            {
                connection.Open();
                SqliteCommand command = new SqliteCommand(sql, connection);
                for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Convert.ToString turns a null or DBNull result into an empty string, so a query with no
        /// rows reads as "".
        /// </summary>
        public string Scalar(string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Database))
            {
                connection.Open();
                return Convert.ToString(new SqliteCommand(sql, connection).ExecuteScalar());
            }
        }
    }
}
