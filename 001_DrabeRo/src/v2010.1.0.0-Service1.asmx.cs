/*
 * Exposes customer data in one of several SQL Server databases to a client over ASMX. Most web
 * methods first compare their key argument with a fixed prefix joined to a server key, which
 * LoadServerKey reads from Usdk.bin. They then call LoadUsers to reread users, database
 * connections and backups from an encoded binary file, and CheckUser to confirm the caller's name,
 * password and right to the named database. The method picks the DatabaseConnections entry whose
 * Name matches, builds a SqlConnection with ConnectToDatabase and runs a parameterised query.
 * Failures come back in-band as strings starting "##E##", usually wrapped in a one-element array
 * by GetSimpleStringArray. SQL errors are also appended to ErrorLog.bin, and UpdateValue records
 * the old value through the History* methods before changing a column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using System.Globalization;
using System.Text.RegularExpressions;


namespace DrabeRo
{
    /// <summary>
    /// State is held per instance: the user, databaseConnection and backup arrays, the cached main
    /// directory and the pending history batch. Each web method that checks a user calls LoadUsers
    /// first, so the arrays always reflect the file as read during that call.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Service1 : System.Web.Services.WebService
    {
        /// <summary>
        /// One user record as read by LoadUsers. In this service only UserName, Password, Admin,
        /// DatabaseConnection and CustomerSaveChanges are consulted; the remaining fields are
        /// filled from the file so that the read position stays aligned.
        /// </summary>
        public class Users
        {
            /// <summary>
            /// Compared case-insensitively by CheckUser, TestUser and UpdateValue; the first user
            /// in file order with a matching name decides the outcome.
            /// </summary>
            public string UserName;
            public string FullName;
            /// <summary>
            /// Compared exactly by CheckUser, but trimmed on both sides by TestUser.
            /// </summary>
            public string Password;
            /// <summary>
            /// When true, CheckUser and TestUser accept the user for any database name, and
            /// UpdateValue skips the CustomerSaveChanges check.
            /// </summary>
            public bool Admin;
            public int PasswordCriteria;
            /// <summary>
            /// Database names the user may open, matched by exact, case-sensitive string comparison
            /// against the client's database argument. An empty array leaves a non-admin with
            /// access to no database.
            /// </summary>
            public string[] DatabaseConnection;
            /// <summary>
            /// Stays -1 unless the file's packet version is 9 or higher.
            /// </summary>
            public int PrimaryConnection;

            /// <summary>
            /// Access levels use UserAccess, so a value of None denies the action and both Limited
            /// and Full count as granted in UpdateValue's check.
            /// </summary>
            public UserAccess CustomerRead;
            public UserAccess CustomerSaveNew;
            public UserAccess CustomerSaveChanges;
            public UserAccess CustomerDelete;
            /// <summary>
            /// Starts at 1 and is replaced from the file; the other MaxSearchResults fields follow
            /// the same rule.
            /// </summary>
            public int CustomerMaxSearchResults;

            public UserAccess TemplateRead;
            public UserAccess TemplateSaveNew;
            public UserAccess TemplateSaveChanges;
            public UserAccess TemplateDelete;

            public UserAccess OrderRead;
            public UserAccess OrderSaveNew;
            public UserAccess OrderSaveChanges;
            public UserAccess OrderDelete;
            public int OrderMaxSearchResults;

            public UserAccess BillRead;
            public UserAccess BillSaveNew;
            public UserAccess BillSaveChanges;
            public UserAccess BillDelete;
            public int BillMaxSearchResults;

            public UserAccess PaymentRead;
            public UserAccess PaymentSaveNew;
            public UserAccess PaymentSaveChanges;
            public UserAccess PaymentDelete;
            public int PaymentMaxSearchResults;

            public UserAccess VerificationRead;
            public UserAccess VerificationSaveNew;
            public UserAccess VerificationSaveChanges;
            public UserAccess VerificationDelete;

            public UserAccess CompanyRead;
            public UserAccess CompanySaveNew;
            public UserAccess CompanySaveChanges;
            public UserAccess CompanyDelete;

            public UserAccess TicketRead;
            public UserAccess TicketSaveNew;
            public UserAccess TicketSaveChanges;
            public UserAccess TicketDelete;
            
            public UserAccess DocumentRead;
            public UserAccess DocumentSaveNew;
            public UserAccess DocumentSaveChanges;
            public UserAccess DocumentDelete;
            public int DocumentMaxSearchResults;
            
            public UserAccess OfferRead;
            public UserAccess OfferSaveNew;
            public UserAccess OfferSaveChanges;
            public UserAccess OfferDelete;
            public int OfferMaxSearchResults;

            /// <summary>
            /// Feature flags read as booleans; Print, Settings and Backup are in every packet
            /// version, while the rest depend on the version gates in LoadUsers.
            /// </summary>
            public bool Print;
            public bool Settings;
            public bool Backup;
            public bool PrintTemplate;
            public bool MassUpdate;
            public bool Export;
            public bool Email;
            public bool ChangePassword;

            /// <summary>
            /// Logging flags are read only when the packet version is 4 or higher, and LogEmail
            /// only from version 5.
            /// </summary>
            public bool LogSelect;
            public bool LogMultiSelect;
            public bool LogUpdate;
            public bool LogMultiUpdate;
            public bool LogInsert;
            public bool LogMultiInsert;
            public bool LogDelete;
            public bool LogMultiDelete;
            public bool LogExport;
            public bool LogPrint;
            public bool LogEmail;

            /// <summary>
            /// These defaults survive for every field that an older packet version does not carry.
            /// For example, a version 1 file leaves the Document and Offer access levels at None
            /// and their MaxSearchResults at 1.
            /// </summary>
            public Users()
            {
                UserName = "";
                FullName = "";
                Password = "";
                Admin = false;
                PasswordCriteria = 0;
                DatabaseConnection = new string[0];
                PrimaryConnection = -1;

                CustomerRead = Service1.UserAccess.None;
                CustomerSaveNew = Service1.UserAccess.None;
                CustomerSaveChanges = Service1.UserAccess.None;
                CustomerDelete = Service1.UserAccess.None;
                CustomerMaxSearchResults = 1;

                TemplateRead = Service1.UserAccess.None;
                TemplateSaveNew = Service1.UserAccess.None;
                TemplateSaveChanges = Service1.UserAccess.None;
                TemplateDelete = Service1.UserAccess.None;

                OrderRead = Service1.UserAccess.None;
                OrderSaveNew = Service1.UserAccess.None;
                OrderSaveChanges = Service1.UserAccess.None;
                OrderDelete = Service1.UserAccess.None;
                OrderMaxSearchResults = 1;

                BillRead = Service1.UserAccess.None;
                BillSaveNew = Service1.UserAccess.None;
                BillSaveChanges = Service1.UserAccess.None;
                BillDelete = Service1.UserAccess.None;
                BillMaxSearchResults = 1;

                PaymentRead = Service1.UserAccess.None;
                PaymentSaveNew = Service1.UserAccess.None;
                PaymentSaveChanges = Service1.UserAccess.None;
                PaymentDelete = Service1.UserAccess.None;
                PaymentMaxSearchResults = 1;

                VerificationRead = Service1.UserAccess.None;
                VerificationSaveNew = Service1.UserAccess.None;
                VerificationSaveChanges = Service1.UserAccess.None;
                VerificationDelete = Service1.UserAccess.None;

                CompanyRead = Service1.UserAccess.None;
                CompanySaveNew = Service1.UserAccess.None;
                CompanySaveChanges = Service1.UserAccess.None;
                CompanyDelete = Service1.UserAccess.None;

                TicketRead = Service1.UserAccess.None;
                TicketSaveNew = Service1.UserAccess.None;
                TicketSaveChanges = Service1.UserAccess.None;
                TicketDelete = Service1.UserAccess.None;

                DocumentRead = Service1.UserAccess.None;
                DocumentSaveNew = Service1.UserAccess.None;
                DocumentSaveChanges = Service1.UserAccess.None;
                DocumentDelete = Service1.UserAccess.None;
                DocumentMaxSearchResults = 1;

                OfferRead = Service1.UserAccess.None;
                OfferSaveNew = Service1.UserAccess.None;
                OfferSaveChanges = Service1.UserAccess.None;
                OfferDelete = Service1.UserAccess.None;
                OfferMaxSearchResults = 1;

                Print = false;
                Settings = false;
                Backup = false;
                PrintTemplate = false;
                MassUpdate = false;
                Export = false;
                Email = false;
                // The only permission that defaults to true, so users loaded from a file below
                // packet version 8 keep ChangePassword = true.
                ChangePassword = true;

                LogSelect = false;
                LogMultiSelect = false;
                LogUpdate = false;
                LogMultiUpdate = false;
                LogInsert = false;
                LogMultiInsert = false;
                LogDelete = false;
                LogMultiDelete = false;
                LogExport = false;
                LogPrint = false;
                LogEmail = false;
            }
        }

        /// <summary>
        /// Describes how to reach one database. Name is the identifier that clients send as the
        /// database argument, and ConnectToDatabase turns the other fields into a connection
        /// string.
        /// </summary>
        public class DatabaseConnections
        {
            public string Name;
            /// <summary>
            /// In SQL login mode this becomes the Initial Catalog when not blank; otherwise it is
            /// passed as AttachDbFilename.
            /// </summary>
            public string FileName;
            public string DataSource;
            /// <summary>
            /// Defaults to true and is read only from packet version 3, so connections from older
            /// files always use the AttachDbFilename form of the connection string.
            /// </summary>
            public bool WindowsAuthentication;
            public string Username;
            public string Password;
            public bool IntegratedSecurity;
            public bool UserInstance;
            /// <summary>
            /// Only the AttachDbFilename form of the connection string includes this timeout.
            /// </summary>
            public int ConnectTimeOut;
            public bool UseUserForSQLAuth;
            /// <summary>
            /// GetAllDatabaseConnections lists a connection only while this is true. Files below
            /// packet version 10 leave it at the default true.
            /// </summary>
            public bool ShowInClient;

            public DatabaseConnections()
            {
                Name = "";
                FileName = "";
                DataSource = "";
                WindowsAuthentication = true;
                Username = "";
                Password = "";
                IntegratedSecurity = true;
                UserInstance = true;
                ConnectTimeOut = 30;
                UseUserForSQLAuth = false;
                ShowInClient = true;
            }
        }

        /// <summary>
        /// Backup job definitions, stored in the same file after the database connections. FileName
        /// is read from packet version 9 and CopyOnly and ExpireDays from version 14.
        /// </summary>
        public class Backups
        {
            public string Name;
            public string FileName;
            public string Folder;
            public int Frequency;
            public bool Overwrite;
            public int Time;
            public int DatabaseNumber;
            public bool BackupNow;
            public bool CopyOnly;
            public int ExpireDays;

            public Backups()
            {
                Name = "";
                FileName = "";
                Folder = "";
                Frequency = 0;
                Overwrite = false;
                Time = 12;
                DatabaseNumber = 0;
                BackupNow = false;
                CopyOnly = false;
                ExpireDays = 0;
            }
        }

        /// <summary>
        /// Both arrays start empty, so a foreach over them before any successful load simply finds
        /// no match instead of hitting a null reference. The backup array stays null until the file
        /// is read.
        /// </summary>
        private Users[] user = new Users[0];
        private DatabaseConnections[] databaseConnection = new DatabaseConnections[0];
        private Backups[] backup;

        /// <summary>
        /// Batch of INSERT statements separated by " ; ". The HistoryAdd* methods append to it, and
        /// HistoryInsertSqlQuery executes it and then resets it to empty.
        /// </summary>
        private string strHistorySqlQuery = "";

        // Settings
        string mainDirectory;
        string cultureName;

        /// <summary>
        /// Levels are stored in the file as the integers 0, 1 and 2; ConvertToUserAccess maps any
        /// other number to None.
        /// </summary>
        public enum UserAccess
        {
            None = 0,
            Limited = 1,
            Full = 2
        }

        /// <summary>
        /// Reachability check: the key is compared with a fixed string alone, without the server
        /// key. The method returns "OK" on a match and "NOTOK" otherwise, and touches no file or
        /// database.
        /// </summary>
        [WebMethod]
        public string Ping(string key)
        {
            if (key != "##13hYq") return "NOTOK";
            return "OK";
        }

        /// <summary>
        /// Returns the protocol number 2 on a matching key and -1 otherwise, so a client can tell a
        /// wrong key from a real version.
        /// </summary>
        [WebMethod]
        public int GetWebServiceVersion(string key)
        {
            if (key != "##y6XuL") return -1;
            return 2;
        }

        /// <summary>
        /// Returns the names of connections marked ShowInClient, in file order. A wrong key yields
        /// an empty array rather than an "##E##" string.
        /// </summary>
        [WebMethod]
        public string[] GetAllDatabaseConnections(string key)
        {
            if (key != "##0aC63") return new string[0];
            // The boolean result is ignored; if every attempt fails, the loop below works on
            // whatever databaseConnection held before, which is empty on a fresh instance.
            LoadUsers();

            List<string> list = new List<string>();
            foreach (DatabaseConnections db in databaseConnection)
            {
                if (db.ShowInClient == true)
                {
                    list.Add(db.Name);
                }
            }

            return (list.ToArray());
        }

        /// <summary>
        /// Lets a client test credentials before connecting. Unlike CheckUser it returns plain
        /// codes (WRONGKEY, WRONGPASS, ADMIN, ACCESS, NOACCESS, NOUSER) and trims both passwords,
        /// so "abc " and "abc" match.
        /// </summary>
        [WebMethod]
        public string TestUser(string key, string database, string userName, string password)
        {
            // The expected key is a fixed prefix followed by the decoded server key. When Usdk.bin
            // cannot be read, LoadServerKey returns "" and only the bare prefix matches.
            if (key != "##6gBz9" + LoadServerKey()) return "WRONGKEY";

            // Null arguments become "" so that ToLower and Trim below cannot throw.
            if (database == null) database = "";
            if (userName == null) userName = "";
            if (password == null) password = "";

            LoadUsers();

            foreach (Users userBuffer in user)
            {
                if (userBuffer.UserName.ToLower() == userName.ToLower())
                {
                    if (userBuffer.Password.Trim() != password.Trim())
                    {
                        return "WRONGPASS";
                    }
                    else
                    {
                        // Admins are accepted before the database list is consulted, so ADMIN is
                        // returned even for a database name that does not exist.
                        if (userBuffer.Admin == true) return "ADMIN";
                        foreach (string dbOld in userBuffer.DatabaseConnection)
                        {
                            if (dbOld == database)
                            {
                                return "ACCESS";
                            }
                        }

                        return "NOACCESS";
                    }
                }
            }

            return "NOUSER";
        }

        /// <summary>
        /// Returns one "Name|CustomerNumber|OrganisationNumber" string per active, non-inactivated
        /// customer where any of those three columns contains searchString, sorted by name. The
        /// results can optionally be narrowed to one customer group and to customers assigned to
        /// the caller.
        /// </summary>
        [WebMethod]
        public string[] SearchCustomers(string key, string searchString, string customerGroup, bool assigned, string database, string userName, string password)
        {
            // Same key rule as elsewhere: a per-method prefix plus the server key, with a mismatch
            // reported as a one-element array.
            if (key != "##j7mN1" + LoadServerKey()) return GetSimpleStringArray("##E##WRONGKEY");

            LoadUsers();

            // CheckUser returns either "OK" or an "##E##" code, so the error branch passes its
            // code back unchanged inside an array.
            string stringBuffer = CheckUser(database, userName, password);
            if (stringBuffer.Contains("##E##") == true)
            {
                return GetSimpleStringArray(stringBuffer);
            }

            if (stringBuffer == "OK")
            {
                List<string> list = new List<string>();

                foreach (DatabaseConnections connection in databaseConnection)
                {
                    // The first connection whose Name equals the argument exactly is used; if none
                    // matches, the loop ends and NODATABASE is returned.
                    if (connection.Name == database)
                    {
                        SqlConnection sqlDatabase = new SqlConnection();
                        sqlDatabase = ConnectToDatabase(connection);

                        string customerGroupTable = "";
                        string customerGroupJoin = "";

                        // A non-empty group name adds the two group tables to FROM and joins them
                        // through CustomerGroupPost, keeping only active memberships in the group
                        // whose Name equals @CustomerGroup.
                        if (customerGroup != "")
                        {
                            customerGroupTable = ", CustomerGroup, CustomerGroupPost";
                            customerGroupJoin = " AND CustomerGroupPost.Active = 'True'" + " AND CustomerGroupPost.CustomerID = Customer.CustomerID" + " AND CustomerGroupPost.CustomerGroupID = CustomerGroup.CustomerGroupID" + " AND CustomerGroup.Name = @CustomerGroup";
                        }

                        string assignedString = "";
                        string assignedID = "";

                        // For an assigned search the caller's OurReferenceID is looked up first.
                        // Without an active OurReference row for this user name the search is not
                        // run and NOASSIGNEDUSER is returned.
                        if (assigned == true)
                        {
                            try
                            {
                                SqlCommand sqlCommand = new SqlCommand();
                                sqlCommand.Connection = sqlDatabase;
                                sqlCommand.CommandType = CommandType.Text;
                                string strText = "";
                                strText = "SELECT " +
                                            "OurReferenceID" +
                                        " FROM OurReference" +
                                        " WHERE " +
                                            " Active = 'True'" +
                                            " AND UserName = @UserName";
                                sqlCommand.CommandText = strText;
                                sqlCommand.Parameters.AddWithValue("@UserName", userName ?? "");
                                sqlDatabase.Open();
                                SqlDataReader sqlReader = sqlCommand.ExecuteReader();
                                if (sqlReader.HasRows == true)
                                {
                                    // Only the first matching OurReference row is used if the user
                                    // name appears more than once.
                                    sqlReader.Read();
                                    assignedID = sqlReader["OurReferenceID"].ToString();
                                    assignedString = " AND Customer.AssignedOurReferenceID = @AssignedOurReferenceID";
                                }
                                else
                                {
                                    return GetSimpleStringArray("##E##NOASSIGNEDUSER");
                                }
                            }
                            catch (SqlException exception)
                            {
                                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                                return GetSimpleStringArray("##E##" + exception.Message);
                            }
                            finally
                            {
                                // The connection must be closed here because the search below
                                // opens the same SqlConnection object again, and
                                // SqlConnection.Open throws on a connection that is already open.
                                // The finally block also runs on the early NOASSIGNEDUSER return.
                                sqlDatabase.Close();
                            }
                        }

                        try
                        {
                            SqlCommand sqlCommand = new SqlCommand();
                            sqlCommand.Connection = sqlDatabase;
                            sqlCommand.CommandType = CommandType.Text;
                            string strText = "";
                            // Each LIKE wraps the parameter in % on both sides, so searchString
                            // "12" matches "A12B". An empty searchString matches every active
                            // customer, and % or _ inside the search text still act as LIKE
                            // wildcards.
                            strText = "SELECT " +
                                            "Customer.Name," +
                                            "Customer.CustomerNumber," +
                                            "Customer.OrganisationNumber" +
                                        " FROM Customer" +
                                            customerGroupTable +
                                        " WHERE " +
                                            " Customer.Active = 'True'" +
                                            " AND Customer.Inactivated = 'False'" +
                                            " AND ( Customer.Name LIKE '%' + @SearchString + '%'" +
                                                " OR Customer.CustomerNumber LIKE '%' + @SearchString + '%'" +
                                                " OR Customer.OrganisationNumber LIKE '%' + @SearchString + '%' )" +
                                            customerGroupJoin +
                                            assignedString + 
                                        " ORDER BY Customer.Name";
                            sqlCommand.CommandText = strText;
                            sqlCommand.Parameters.AddWithValue("@SearchString", searchString ?? "");
                            sqlCommand.Parameters.AddWithValue("@CustomerGroup", customerGroup ?? "");
                            sqlCommand.Parameters.AddWithValue("@AssignedOurReferenceID", assignedID);
                            sqlDatabase.Open();
                            SqlDataReader sqlReader = sqlCommand.ExecuteReader();
                            // An empty result is reported as NORESULT rather than as an empty
                            // array. For example, one hit comes back as a single element such as
                            // "Alpha AB|1001|5566778899".
                            if (sqlReader.HasRows == true)
                            {
                                while (sqlReader.Read())
                                {
                                    list.Add(sqlReader["Name"].ToString() + "|" + sqlReader["CustomerNumber"].ToString() + "|" + sqlReader["OrganisationNumber"].ToString());
                                }
                            }
                            else
                            {
                                return GetSimpleStringArray("##E##NORESULT");
                            }
                        }
                        catch (SqlException exception)
                        {
                            SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                            return GetSimpleStringArray("##E##" + exception.Message);
                        }
                        finally
                        {
                            sqlDatabase.Close();
                        }

                        return (list.ToArray());
                    }
                }

                return GetSimpleStringArray("##E##NODATABASE");
            }
            else
            {
                return GetSimpleStringArray("##E##END");
            }
        }

        /// <summary>
        /// Sets one column of one Customer row to a new value, recording the previous value in the
        /// history tables. A non-admin needs CustomerSaveChanges above None; Limited is enough.
        /// </summary>
        [WebMethod]
        public string UpdateValue(string key, string customerID, string columnName, string value, string database, string userName, string password)
        {
            // Returns plain strings rather than arrays, so errors arrive as "##E##WRONGKEY" and
            // the other "##E##" codes directly.
            if (key != "##bQqW8" + LoadServerKey()) return "##E##WRONGKEY";

            LoadUsers();

            string stringBuffer = CheckUser(database, userName, password);
            if (stringBuffer.Contains("##E##") == true)
            {
                return (stringBuffer);
            }
            else
            {
                if (stringBuffer == "OK")
                {
                    foreach (Users userBuffer in user)
                    {
                        // Every user with the caller's name is checked, so any matching non-admin
                        // entry without save rights rejects the call.
                        if (userBuffer.UserName.ToLower() == (userName ?? "").ToLower() && userBuffer.Admin == false && userBuffer.CustomerSaveChanges == UserAccess.None) return "##E##NOACCESS";
                    }

                    foreach (DatabaseConnections connection in databaseConnection)
                    {
                        if (connection.Name == database)
                        {
                            // The History header row is inserted first so that the queued detail
                            // rows can refer to its ID. If that insert fails, HistoryAdd returns
                            // "" and the detail rows carry "" as HistoryID.
                            DateTime historyDateTime = DateTime.Now;
                            string historyID = HistoryAdd(connection, userName, historyDateTime, "Customer", customerID);
                            // The four List flag columns are compared as booleans;
                            // Convert.ToBoolean accepts "True" or "false" in any case. Any
                            // exception while parsing or comparing is swallowed, so no history row
                            // is queued but the update below still runs.
                            if (columnName == "ListFinalised" || columnName == "ListReturn" || columnName == "ListPriority" || columnName == "ListFollowUp")
                            {
                                try
                                {
                                    bool compareValue = Convert.ToBoolean(value);
                                    HistoryAddBoolean(connection, historyID, historyDateTime, "Customer", customerID, columnName, compareValue);
                                }
                                catch (Exception) { }
                            }
                            else
                            {
                                // All other columns are compared as text, and the old value goes
                                // to a history table chosen by its length.
                                HistoryAddNvarchar(connection, historyID, historyDateTime, "Customer", customerID, columnName, value);
                            }

                            SqlConnection sqlDatabase = new SqlConnection();
                            sqlDatabase = ConnectToDatabase(connection);

                            try
                            {
                                SqlCommand sqlCommand = new SqlCommand();
                                sqlCommand.Connection = sqlDatabase;
                                sqlCommand.CommandType = CommandType.Text;
                                string strText = "";
                                // A column name cannot be a SQL parameter, so it is bracket-quoted
                                // by QuoteSqlName. The value and the row ID travel as string
                                // parameters and SQL Server converts them to the column types.
                                strText = "UPDATE Customer SET " +
                                                QuoteSqlName(columnName) +
                                                " = @Value" +
                                            " WHERE CustomerID = @CustomerID";
                                sqlCommand.CommandText = strText;
                                sqlCommand.Parameters.AddWithValue("@Value", value ?? "");
                                sqlCommand.Parameters.AddWithValue("@CustomerID", customerID ?? "");
                                sqlDatabase.Open();
                                int rows = sqlCommand.ExecuteNonQuery();
                            }
                            catch (SqlException exception)
                            {
                                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                                return "##E##" + exception.Message;
                            }
                            finally
                            {
                                sqlDatabase.Close();
                            }

                            // The queued history inserts run only after the update succeeded. On a
                            // SqlException the method returns earlier, and the queued statements
                            // stay in strHistorySqlQuery until the next HistoryInsertSqlQuery call
                            // on this instance.
                            HistoryInsertSqlQuery(connection);

                            return "OK";
                        }
                    }

                    return "##E##NODATABASE";
                }
                else
                {
                    return "##E##";
                }
            }
        }

        /// <summary>
        /// Reads one customer joined with its company, using a condition supplied by the client. It
        /// returns 32 strings in a fixed order: company name, 24 customer fields, four List flags,
        /// the two List dates and ListNote. Clients read them by position, so the order of the Add
        /// calls below is part of the contract.
        /// </summary>
        [WebMethod]
        public string[] GetCustomer(string key, string sqlString, string database, string userName, string password)
        {
            // Shares its key prefix with SearchCustomers.
            if (key != "##j7mN1" + LoadServerKey()) return GetSimpleStringArray("##E##WRONGKEY");

            LoadUsers();

            string stringBuffer = CheckUser(database, userName, password);
            if (stringBuffer.Contains("##E##") == true)
            {
                return GetSimpleStringArray(stringBuffer);
            }

            if (stringBuffer == "OK")
            {
                List<string> list = new List<string>();

                foreach (DatabaseConnections connection in databaseConnection)
                {
                    if (connection.Name == database)
                    {
                        // LoadSettings sets the thread culture from the settings file, which
                        // governs how Convert.ToDateTime parses the List dates and how ToString
                        // formats them below. Its result is ignored; on failure the current
                        // culture stays.
                        LoadSettings();

                        SqlConnection sqlDatabase = new SqlConnection();
                        sqlDatabase = ConnectToDatabase(connection);

                        try
                        {
                            SqlCommand sqlCommand = new SqlCommand();
                            sqlCommand.Connection = sqlDatabase;
                            sqlCommand.CommandType = CommandType.Text;

                            // The client's condition is read as column = value pairs joined by AND;
                            // each value goes to the database as a parameter.
                            string pair = @"(?<table>\w+\.|)(?<column>\w+)\s*=\s*(?<value>'(?:[^']|'')*'|[-\w.]+)";
                            // Each pair has an optional table prefix ending in a dot, a column
                            // name of word characters, and a value. The value is either
                            // single-quoted with '' for an embedded quote or a run of letters,
                            // digits, '_', '-' and '.'. The whole string must be one or more pairs
                            // joined by AND, in any case, with nothing else around them.
                            Match condition = Regex.Match(sqlString ?? "", @"^\s*" + pair + @"(?:\s+AND\s+" + pair + @")*\s*$", RegexOptions.IgnoreCase);
                            // Anything outside that shape, such as OR, parentheses or an empty
                            // string, is answered with NORESULT before the database is opened.
                            if (condition.Success == false) return GetSimpleStringArray("##E##NORESULT");
                            string conditionText = "";
                            // For "Customer.CustomerNumber = '1001' AND CompanyID = 3" this builds
                            // " Customer.[CustomerNumber] = @Value0 AND [CompanyID] = @Value1"
                            // with the parameters "1001" and "3". The table group takes its empty
                            // alternative when there is no prefix, so its captures stay aligned
                            // with the column captures.
                            for (int i = 0; i < condition.Groups["column"].Captures.Count; i++)
                            {
                                string value = condition.Groups["value"].Captures[i].Value;
                                // A quoted value loses its outer quotes and has doubled quotes
                                // undone, so 'O''Neil' becomes O'Neil; unquoted values are passed
                                // as written.
                                if (value.StartsWith("'")) value = value.Substring(1, value.Length - 2).Replace("''", "'");
                                conditionText += (i == 0 ? " " : " AND ") + condition.Groups["table"].Captures[i].Value + QuoteSqlName(condition.Groups["column"].Captures[i].Value) + " = @Value" + i;
                                sqlCommand.Parameters.AddWithValue("@Value" + i, value);
                            }

                            string strText = "";
                            strText = "SELECT " +
                                            "Company.Name AS 'CompanyName'," + 
                                            "Customer.CustomerID," +
                                            "Customer.CompanyID," +
                                            "Customer.CustomerNumber," +
                                            "Customer.OrganisationNumber," +
                                            "Customer.Name," +
                                            "Customer.Address1," +
                                            "Customer.Address2," +
                                            "Customer.ZipCode," +
                                            "Customer.City," +
                                            "Customer.Country," +
                                            "Customer.Phone," +
                                            "Customer.Fax," +
                                            "Customer.Web," +
                                            "Customer.Email," +
                                            "Customer.NoVat," +
                                            "Customer.Price," +
                                            "Customer.Interest," +
                                            "Customer.Campaign," +
                                            "Customer.Other," +
                                            "Customer.BillSameAddress," +
                                            "Customer.BillName," +
                                            "Customer.BillAddress1," +
                                            "Customer.BillAddress2," +
                                            "Customer.BillZipCode," +
                                            "Customer.BillCity," +
                                            "Customer.BillCountry," +
                                            "Customer.YourReference," +
                                            "Customer.OurReference," +
                                            "Customer.BillScheme," +
                                            "Customer.BillIntervall," +
                                            "Customer.BillDate," +
                                            "Customer.Fee," +
                                            "Customer.FeeID," +
                                            "Customer.BillFee," +
                                            "Customer.BillFeeID," +
                                            "Customer.LateFee," +
                                            "Customer.LateFeeID," +
                                            "Customer.Ignore," +
                                            "Customer.IgnoreBillRemind," +
                                            "Customer.IgnorePrint," +
                                            "Customer.IgnorePrintFile," +
                                            "Customer.Inactivated," +
                                            "Customer.ListFinalised," +
                                            "Customer.ListReturn," +
                                            "Customer.ListPriority," +
                                            "Customer.ListIgnore," +
                                            "Customer.ListDateTimeFrom," +
                                            "Customer.ListDateTimeTo," +
                                            "Customer.ListNote" +
                                        " FROM Customer, Company" +
                                        " WHERE" +
                                            " Customer.CompanyID = Company.CompanyID AND" +
                                            conditionText;
                            // The condition is appended after "Customer.CompanyID =
                            // Company.CompanyID AND", so at least one pair is required, which the
                            // regex guarantees.
                            sqlCommand.CommandText = strText;
                            sqlDatabase.Open();
                            SqlDataReader sqlReader = sqlCommand.ExecuteReader();
                            if (sqlReader.HasRows == true)
                            {
                                // If the condition matches several customers, only the first row
                                // returned is used.
                                sqlReader.Read();

                                list.Add(sqlReader["CompanyName"].ToString());

                                list.Add(sqlReader["CustomerID"].ToString());
                                list.Add(sqlReader["CompanyID"].ToString());
                                list.Add(sqlReader["CustomerNumber"].ToString());
                                list.Add(sqlReader["OrganisationNumber"].ToString());
                                list.Add(sqlReader["Name"].ToString());
                                list.Add(sqlReader["Address1"].ToString());
                                list.Add(sqlReader["Address2"].ToString());
                                list.Add(sqlReader["ZipCode"].ToString());
                                list.Add(sqlReader["City"].ToString());
                                list.Add(sqlReader["Country"].ToString());
                                list.Add(sqlReader["Phone"].ToString());
                                list.Add(sqlReader["Fax"].ToString());
                                list.Add(sqlReader["Web"].ToString());
                                list.Add(sqlReader["Email"].ToString());
                                list.Add(sqlReader["Campaign"].ToString());
                                list.Add(sqlReader["Other"].ToString());
                                list.Add(sqlReader["BillName"].ToString());
                                list.Add(sqlReader["BillAddress1"].ToString());
                                list.Add(sqlReader["BillAddress2"].ToString());
                                list.Add(sqlReader["BillZipCode"].ToString());
                                list.Add(sqlReader["BillCity"].ToString());
                                list.Add(sqlReader["BillCountry"].ToString());
                                list.Add(sqlReader["YourReference"].ToString());
                                list.Add(sqlReader["OurReference"].ToString());

                                list.Add(sqlReader["ListFinalised"].ToString());
                                list.Add(sqlReader["ListReturn"].ToString());
                                list.Add(sqlReader["ListPriority"].ToString());
                                list.Add(sqlReader["ListIgnore"].ToString());

                                // The dates round-trip through the current culture's text form. A
                                // From of 1900-01-01 00:00, or a To of that value or of 2100-01-01
                                // 00:00, is sent as an empty string instead of a date.
                                DateTime dateTimeBufferFrom = Convert.ToDateTime(sqlReader["ListDateTimeFrom"].ToString());
                                DateTime dateTimeBufferTo = Convert.ToDateTime(sqlReader["ListDateTimeTo"].ToString());
                                if (dateTimeBufferFrom == new DateTime(1900, 1, 1, 0, 0, 0))
                                {
                                    list.Add("");    
                                } 
                                else 
                                {
                                    list.Add(dateTimeBufferFrom.ToString());
                                }
                                if (dateTimeBufferTo == new DateTime(1900, 1, 1, 0, 0, 0) || dateTimeBufferTo == new DateTime(2100, 1, 1, 0, 0, 0))
                                {
                                    list.Add("");
                                }
                                else
                                {
                                    list.Add(dateTimeBufferTo.ToString());
                                }

                                list.Add(sqlReader["ListNote"].ToString());
                            }
                            else
                            {
                                return GetSimpleStringArray("##E##NORESULT");
                            }
                        }
                        catch (SqlException exception)
                        {
                            SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                            return GetSimpleStringArray("##E##" + exception.Message);
                        }
                        finally
                        {
                            sqlDatabase.Close();
                        }

                        return (list.ToArray());
                    }
                }

                return GetSimpleStringArray("##E##NODATABASE");
            }
            else
            {
                return GetSimpleStringArray("##E##END");
            }
        }

        /// <summary>
        /// Returns the names of all active customer groups in the chosen database. Unlike
        /// SearchCustomers, finding no group yields an empty array rather than NORESULT.
        /// </summary>
        [WebMethod]
        public string[] GetAllCustomerGroups(string key, string database, string userName, string password)
        {
            if (key != "##KB01t" + LoadServerKey()) return GetSimpleStringArray("##E##WRONGKEY");

            LoadUsers();

            string stringBuffer = CheckUser(database, userName, password);
            if (stringBuffer.Contains("##E##") == true)
            {
                return GetSimpleStringArray(stringBuffer);
            }

            if (stringBuffer == "OK")
            {
                List<string> list = new List<string>();

                foreach (DatabaseConnections connection in databaseConnection)
                {
                    if (connection.Name == database)
                    {
                        SqlConnection sqlDatabase = new SqlConnection();
                        sqlDatabase = ConnectToDatabase(connection);

                        try
                        {
                            SqlCommand sqlCommand = new SqlCommand();
                            sqlCommand.Connection = sqlDatabase;
                            sqlCommand.CommandType = CommandType.Text;
                            string strText = "";
                            strText = "SELECT " +
                                            "CustomerGroup.Name" + 
                                        " FROM CustomerGroup" +
                                        " WHERE CustomerGroup.Active = 'True'";
                            sqlCommand.CommandText = strText;
                            sqlDatabase.Open();
                            SqlDataReader sqlReader = sqlCommand.ExecuteReader();
                            
                            if (sqlReader.HasRows == true)
                            {
                                while (sqlReader.Read())
                                {
                                    list.Add(sqlReader["Name"].ToString());
                                }
                            }
                        }
                        catch (SqlException exception)
                        {
                            SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                            return GetSimpleStringArray("##E##" + exception.Message);
                        }
                        finally
                        {
                            sqlDatabase.Close();
                        }

                        return (list.ToArray());
                    }
                }

                return GetSimpleStringArray("##E##NODATABASE");
            }
            else
            {
                return GetSimpleStringArray("##E##END");
            }
        }

        /// <summary>
        /// Polled by the client to pick up a command string. It returns the CommandString of an
        /// active Command row created by this user within the last 30 seconds, or "" if there is
        /// none, and then deactivates all of the user's active commands so a later poll does not
        /// return them again.
        /// </summary>
        [WebMethod]
        public string CheckForNewCommand(string key, string database, string userName, string password)
        {
            if (key != "##L34q0" + LoadServerKey()) return "##E##WRONGKEY";

            LoadUsers();

            string stringBuffer = CheckUser(database, userName, password);
            if (stringBuffer.Contains("##E##") == true)
            {
                return (stringBuffer);
            }
            else
            {
                if (stringBuffer == "OK")
                {
                    List<string> list = new List<string>();

                    foreach (DatabaseConnections connection in databaseConnection)
                    {
                        if (connection.Name == database)
                        {
                            SqlConnection sqlDatabase = new SqlConnection();
                            sqlDatabase = ConnectToDatabase(connection);

                            string newCommand = "";

                            try
                            {
                                SqlCommand sqlCommand = new SqlCommand();
                                sqlCommand.Connection = sqlDatabase;
                                sqlCommand.CommandType = CommandType.Text;
                                string strText = "";
                                strText = "SELECT " +
                                                " CommandString " +
                                            " FROM Command" +
                                            " WHERE Active = 'True'" +
                                            " AND UserCreated = @UserCreated" +
                                            " AND DateCreated > @DateCreated";
                                sqlCommand.CommandText = strText;
                                sqlCommand.Parameters.AddWithValue("@UserCreated", userName ?? "");
                                // The window is measured on the web server's clock: a poll at 40
                                // seconds past the minute accepts rows whose DateCreated is after
                                // 10 seconds past.
                                sqlCommand.Parameters.AddWithValue("@DateCreated", DateTime.Now.AddSeconds(-30));
                                sqlDatabase.Open();
                                SqlDataReader sqlReader = sqlCommand.ExecuteReader();

                                if (sqlReader.HasRows == true)
                                {
                                    // When several rows qualify, only the first one read is
                                    // returned; the update below deactivates the rest as well.
                                    sqlReader.Read();

                                    newCommand = sqlReader["CommandString"].ToString();
                                }
                            }
                            catch (SqlException exception)
                            {
                                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                                return "##E##" + exception.Message;
                            }
                            finally
                            {
                                sqlDatabase.Close();
                            }

                            // The deactivation runs even when nothing was found, which also
                            // retires active commands that fell outside the 30-second window.
                            try
                            {
                                SqlCommand sqlCommand = new SqlCommand();
                                sqlCommand.Connection = sqlDatabase;
                                sqlCommand.CommandType = CommandType.Text;
                                string strText = "";
                                strText = "UPDATE Command SET" +
                                                " Active = 'False'" +
                                            " WHERE Active = 'True' AND UserCreated = @UserCreated";
                                sqlCommand.CommandText = strText;
                                sqlCommand.Parameters.AddWithValue("@UserCreated", userName ?? "");
                                sqlDatabase.Open();
                                int rows = sqlCommand.ExecuteNonQuery();
                            }
                            catch (SqlException exception)
                            {
                                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                                return "##E##" + exception.Message;
                            }
                            finally
                            {
                                sqlDatabase.Close();
                            }

                            return newCommand;
                        }
                    }

                    return "##E##NODATABASE";

                } else return "##E##END2";
            }
        }



        /// <summary>
        /// Expects LoadUsers to have filled user. The first user whose name matches
        /// case-insensitively decides: the password must match exactly, including case and spaces.
        /// An admin gets "OK" for any database; others get "OK" only for a database in their list
        /// and "##E##NOACCESS" otherwise. No matching name gives "##E##NOUSER".
        /// </summary>
        string CheckUser(string database, string userName, string password)
        {
            if (database == null) database = "";
            if (userName == null) userName = "";
            if (password == null) password = "";

            foreach (Users userBuffer in user)
            {
                if (userBuffer.UserName.ToLower() == userName.ToLower())
                {
                    if (userBuffer.Password != password)
                    {
                        return "##E##WRONGPASSWORD";
                    }
                    else
                    {
                        if (userBuffer.Admin == true)
                        {
                            return "OK";
                        }
                        else
                        {
                            foreach (string dbOld in userBuffer.DatabaseConnection)
                            {
                                if (dbOld == database)
                                {
                                    return "OK";
                                }
                            }

                            return "##E##NOACCESS";
                        }
                    }
                }
            }

            return "##E##NOUSER";
        }

        /// <summary>
        /// Wraps a single status or error string for methods whose return type is string[].
        /// </summary>
        string[] GetSimpleStringArray(string s)
        {
            string[] backString = new string[1];
            backString[0] = s;
            return (backString);
        }

        /// <summary>
        /// Uses the connection's own DataSource; the overload below lets a caller substitute
        /// another server name.
        /// </summary>
        SqlConnection ConnectToDatabase(DatabaseConnections connection)
        {
            return (ConnectToDatabase(connection, ""));
        }

        /// <summary>
        /// Builds, but does not open, a SqlConnection. With WindowsAuthentication false it uses a
        /// SQL login and adds Initial Catalog only when FileName is not blank. For example,
        /// Username "u", DataSource "srv" and FileName "Sales" give "User ID=u; Password=...; Data
        /// Source=srv;Initial Catalog=Sales;". Otherwise FileName goes to AttachDbFilename together
        /// with the integrated security, timeout and user instance flags. Field values are inserted
        /// into the string as they are.
        /// </summary>
        SqlConnection ConnectToDatabase(DatabaseConnections connection, string dataSource)
        {
            if (dataSource == "")
            {
                dataSource = connection.DataSource;
            }

            string fileName = connection.FileName;
            bool integratedSecurity = connection.IntegratedSecurity;
            int connectTimeOut = connection.ConnectTimeOut;
            bool userInstance = connection.UserInstance;
            bool windowsAuthentication = connection.WindowsAuthentication;
            string username = connection.Username;
            string password = connection.Password;

            SqlConnection sqlDatabase = new SqlConnection();
            if (!windowsAuthentication)
            {
                if (fileName.Trim() != "")
                {
                    fileName = "Initial Catalog=" + fileName + ";";
                }

                sqlDatabase.ConnectionString = "User ID=" + username + "; Password=" + password + "; Data Source=" + dataSource + ";" + fileName;
            }
            else
            {
                sqlDatabase.ConnectionString = "Data Source=" + dataSource + ";" + "AttachDbFilename=" + fileName + ";" + "Integrated Security=" + integratedSecurity.ToString() + ";" + "Connect Timeout=" + connectTimeOut.ToString() + ";" + "User Instance=" + userInstance.ToString();
            }

            return (sqlDatabase);
        }

        /// <summary>
        /// Reads EEsrvset.bin from the Server folder under the main directory. Every item is a
        /// length-prefixed string from BinaryReader. The first item is a version marker, the counts
        /// are stored as plain digits, and all other fields are encoded and pass through
        /// DeCryptString or DeCryptBool. Fields exist only from the packet version that introduced
        /// them, so the order and version gates of the reads must match the file exactly; one extra
        /// or missing read shifts every later field. Returns false after eight failed attempts.
        /// </summary>
        bool LoadUsers()
        {
            if (string.IsNullOrEmpty(mainDirectory)) mainDirectory = GetMainDirectory();
            string directory = mainDirectory + "\\Server\\";

            // Up to eight attempts 500 ms apart, about four seconds in total, so a file that is
            // briefly locked or half written does not fail the request at once.
            for (int timeOut = 0; timeOut < 8; timeOut++)
            {
                FileStream fileStream = null;
                try
                {
                    // Any failure to open, including the file being in use, counts as one failed
                    // attempt and is retried by the catch block.
                    fileStream = new FileStream(directory + "EEsrvset.bin", FileMode.Open);
                    BinaryReader readBinary = new BinaryReader(fileStream);

                    string encryptedVersion = readBinary.ReadString();
                    int packetVersion = 0;
                    // Only the marker's length and its characters from index 5 are used: a
                    // 6-character marker gives a one-digit version, and a 7-character marker gives
                    // two digits such as 15. Any other length leaves the version at 0, which reads
                    // the oldest layout.
                    if (encryptedVersion.Length == 6)
                    {
                        packetVersion = Convert.ToInt32(encryptedVersion.Substring(5, 1));
                    }
                    else if (encryptedVersion.Length == 7)
                    {
                        packetVersion = Convert.ToInt32(encryptedVersion.Substring(5, 2));
                    }

                    // The user count is stored as plain digits; a non-numeric value throws and
                    // sends this attempt to the retry path.
                    int tempLength1 = Convert.ToInt32(readBinary.ReadString());
                    // The array is replaced before reading, so a failure partway leaves a partly
                    // filled array until a later attempt succeeds.
                    user = new Users[tempLength1];

                    for (int i1 = 0; i1 < user.Length; i1++)
                    {
                        user[i1] = new Users();
                    }

                    for (int i1 = 0; i1 < user.Length; i1++)
                    {
                        user[i1].UserName = DeCryptString(readBinary.ReadString());
                        user[i1].FullName = DeCryptString(readBinary.ReadString());
                        user[i1].Password = DeCryptString(readBinary.ReadString());
                        user[i1].PasswordCriteria = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        user[i1].Admin = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));

                        // From packet version 7 each user carries a count followed by that many
                        // database names; older files leave the list empty.
                        if (packetVersion >= 7)
                        {
                            user[i1].DatabaseConnection = new string[(Convert.ToInt32(DeCryptString(readBinary.ReadString())))];
                            for (int i2 = 0; i2 < user[i1].DatabaseConnection.Length; i2++)
                            {
                                user[i1].DatabaseConnection[i2] = DeCryptString(readBinary.ReadString());
                            }
                        }

                        if (packetVersion >= 9)
                        {
                            user[i1].PrimaryConnection = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        }

                        user[i1].CustomerRead = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].CustomerSaveNew = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].CustomerSaveChanges = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].CustomerDelete = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].CustomerMaxSearchResults = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        user[i1].TemplateRead = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].TemplateSaveNew = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].TemplateSaveChanges = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].TemplateDelete = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].OrderRead = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].OrderSaveNew = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].OrderSaveChanges = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].OrderDelete = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].OrderMaxSearchResults = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        user[i1].BillRead = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].BillSaveNew = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].BillSaveChanges = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].BillDelete = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].BillMaxSearchResults = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        user[i1].PaymentRead = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].PaymentSaveNew = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].PaymentSaveChanges = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].PaymentDelete = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].PaymentMaxSearchResults = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        user[i1].VerificationRead = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].VerificationSaveNew = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].VerificationSaveChanges = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].VerificationDelete = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].CompanyRead = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].CompanySaveNew = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].CompanySaveChanges = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].CompanyDelete = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].TicketRead = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].TicketSaveNew = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].TicketSaveChanges = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                        user[i1].TicketDelete = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));

                        // Document rights exist from packet version 2 and Offer rights from
                        // version 15; older files keep the constructor's defaults for them.
                        if (packetVersion >= 2)
                        {
                            user[i1].DocumentRead = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                            user[i1].DocumentSaveNew = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                            user[i1].DocumentSaveChanges = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                            user[i1].DocumentDelete = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                            user[i1].DocumentMaxSearchResults = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        }

                        if (packetVersion >= 15)
                        {
                            user[i1].OfferRead = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                            user[i1].OfferSaveNew = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                            user[i1].OfferSaveChanges = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                            user[i1].OfferDelete = (ConvertToUserAccess(Convert.ToInt32(DeCryptString(readBinary.ReadString()))));
                            user[i1].OfferMaxSearchResults = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        }

                        user[i1].Print = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                        user[i1].Settings = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                        user[i1].Backup = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));

                        // The nested gates follow the file layout: PrintTemplate, MassUpdate,
                        // Export and the logging flags start at version 4, Email and LogEmail at
                        // version 5, and ChangePassword at version 8.
                        if (packetVersion >= 4)
                        {
                            user[i1].PrintTemplate = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].MassUpdate = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].Export = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));

                            if (packetVersion >= 5)
                            {
                                user[i1].Email = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            }
                            if (packetVersion >= 8)
                            {
                                user[i1].ChangePassword = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            }

                            user[i1].LogSelect = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].LogMultiSelect = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].LogUpdate = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].LogMultiUpdate = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].LogInsert = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].LogMultiInsert = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].LogDelete = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].LogMultiDelete = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].LogExport = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            user[i1].LogPrint = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            if (packetVersion >= 5)
                            {
                                user[i1].LogEmail = Convert.ToBoolean(DeCryptBool(readBinary.ReadString()));
                            }
                        }
                    }

                    // Database connections follow the users, again prefixed with a plain count.
                    int tempLength2 = Convert.ToInt32(readBinary.ReadString());

                    databaseConnection = new DatabaseConnections[tempLength2];
                    for (int i1 = 0; i1 < databaseConnection.Length; i1++)
                    {
                        databaseConnection[i1] = new DatabaseConnections();
                    }

                    for (int i1 = 0; i1 < databaseConnection.Length; i1++)
                    {
                        databaseConnection[i1].Name = DeCryptString(readBinary.ReadString());
                        databaseConnection[i1].FileName = DeCryptString(readBinary.ReadString());
                        databaseConnection[i1].DataSource = DeCryptString(readBinary.ReadString());
                        databaseConnection[i1].IntegratedSecurity = DeCryptBool(readBinary.ReadString());
                        databaseConnection[i1].UserInstance = DeCryptBool(readBinary.ReadString());
                        databaseConnection[i1].ConnectTimeOut = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        // Login details appear from packet version 3, UseUserForSQLAuth from 6 and
                        // ShowInClient from 10.
                        if (packetVersion >= 3)
                        {
                            databaseConnection[i1].WindowsAuthentication = DeCryptBool(readBinary.ReadString());
                            databaseConnection[i1].Username = DeCryptString(readBinary.ReadString());
                            databaseConnection[i1].Password = DeCryptString(readBinary.ReadString());
                        }

                        if (packetVersion >= 6)
                        {
                            databaseConnection[i1].UseUserForSQLAuth = DeCryptBool(readBinary.ReadString());
                        }

                        if (packetVersion >= 10)
                        {
                            databaseConnection[i1].ShowInClient = DeCryptBool(readBinary.ReadString());
                        }
                    }

                    // Backup definitions come last; their values are loaded into backup but no
                    // other method in this service reads them.
                    int tempLength3 = Convert.ToInt32(readBinary.ReadString());

                    backup = new Backups[tempLength3];
                    for (int i1 = 0; i1 < backup.Length; i1++)
                    {
                        backup[i1] = new Backups();
                    }

                    for (int i1 = 0; i1 < backup.Length; i1++)
                    {
                        backup[i1].Name = DeCryptString(readBinary.ReadString());
                        if (packetVersion >= 9)
                        {
                            backup[i1].FileName = DeCryptString(readBinary.ReadString());
                        }
                        backup[i1].Folder = DeCryptString(readBinary.ReadString());
                        backup[i1].Frequency = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        backup[i1].Overwrite = DeCryptBool(readBinary.ReadString());
                        backup[i1].Time = Convert.ToInt32(DeCryptString(readBinary.ReadString()));

                        // Files up to packet version 8 hold three extra booleans per backup at
                        // this point; they are read and discarded only to keep the stream aligned.
                        if (packetVersion <= 8)
                        {
                            DeCryptBool(readBinary.ReadString());
                            DeCryptBool(readBinary.ReadString());
                            DeCryptBool(readBinary.ReadString());
                        }

                        backup[i1].DatabaseNumber = Convert.ToInt32(DeCryptString(readBinary.ReadString()));

                        if (packetVersion >= 14)
                        {
                            backup[i1].CopyOnly = DeCryptBool(readBinary.ReadString());
                            backup[i1].ExpireDays = Convert.ToInt32(DeCryptString(readBinary.ReadString()));
                        }
                    }

                    fileStream.Close();

                    return true;
                }
                catch (Exception)
                {
                    if (fileStream != null) fileStream.Close();
                    System.Threading.Thread.Sleep(500);
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the server key from the third item of Usdk.bin in the Server folder; the first two
        /// items are skipped. Returns "" when no attempt succeeds, which makes every key check
        /// compare against the bare prefix.
        /// </summary>
        string LoadServerKey()
        {
            if (string.IsNullOrEmpty(mainDirectory)) mainDirectory = GetMainDirectory();
            string directory = mainDirectory + "\\Server\\";
            string key = "";

            for (int timeOut = 0; timeOut < 5; timeOut++)
            {
                FileStream fileStream = null;
                try
                {
                    fileStream = new FileStream(directory + "Usdk.bin", FileMode.Open);
                    BinaryReader readBinary = new BinaryReader(fileStream);

                    readBinary.ReadString();
                    readBinary.ReadString();
                    key = DeCryptString(readBinary.ReadString());

                    fileStream.Close();
                }
                catch (Exception)
                {
                    if (fileStream != null) fileStream.Close();
                    // A failed attempt waits 200 ms; at most five attempts are made.
                    System.Threading.Thread.Sleep(200);
                }
            }

            return (key);
        }

        /// <summary>
        /// Reads EEset_Simple.bin from the BIN folder and applies its second item as the culture of
        /// the current thread. Two attempts are made 200 ms apart, and it returns false if both
        /// fail.
        /// </summary>
        bool LoadSettings()
        {
            if (string.IsNullOrEmpty(mainDirectory)) mainDirectory = GetMainDirectory();
            string directory = mainDirectory + "\\BIN\\";

            for (int timeOut = 0; timeOut < 2; timeOut++)
            {
                FileStream fileStream = null;
                try
                {
                    fileStream = new FileStream(directory + "EEset_Simple.bin", FileMode.Open);
                    BinaryReader readBinary = new BinaryReader(fileStream);

                    string encryptedVersion = readBinary.ReadString();
                    int packetVersion = 0;
                    if (encryptedVersion.Length == 6)
                    {
                        packetVersion = Convert.ToInt32(encryptedVersion.Substring(5, 1));
                    }
                    else if (encryptedVersion.Length == 7)
                    {
                        packetVersion = Convert.ToInt32(encryptedVersion.Substring(5, 2));
                    }

                    // The second item is a culture name such as "sv-SE"; useUserOverride false
                    // makes the culture's standard formats apply regardless of the machine user's
                    // overrides. An unknown name throws and counts as a failed attempt.
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(readBinary.ReadString(), false);
                    fileStream.Close();

                    return true;
                }
                catch (Exception)
                {
                    if (fileStream != null) fileStream.Close();
                    System.Threading.Thread.Sleep(200);
                }
            }

            return false;
        }

        /// <summary>
        /// Example: 1 gives Limited, while 5 or -1 gives None, so an unexpected stored number never
        /// grants access.
        /// </summary>
        UserAccess ConvertToUserAccess(int i)
        {
            if (i == 0) return (UserAccess.None);
            if (i == 1) return (UserAccess.Limited);
            if (i == 2) return (UserAccess.Full);

            return (UserAccess.None);
        }

        /// <summary>
        /// Applies the default layout: four leading characters are skipped, the key offset is 0,
        /// and two filler characters follow each payload character.
        /// </summary>
        string DeCryptString(string word)
        {
            return DeCryptString(word, 4, 0, 2);
        }

        /// <summary>
        /// Skips initialDiluteLength characters and returns "?" if nothing is left. The next
        /// character sets an offset: its code minus 249 plus randomKey, less 100 if the result is
        /// above 101. The remainder is read in groups of betweenDiluteLength + 1 characters, and
        /// the first character of each group becomes one output character: its code minus number
        /// minus the offset. The output length is the remainder's length divided by the group size,
        /// rounded down; with the defaults, 7 remaining characters give 2 output characters.
        /// </summary>
        string DeCryptString(string word, int initialDiluteLength, int randomKey, int betweenDiluteLength)
        {
            char letter;
            int number = 99;
            int decryptedLetter = 0;
            string decryptedWord = "";
            string bufferString = "";

            if (word.Length > initialDiluteLength)
            {
                bufferString = word.Substring(initialDiluteLength);
                word = bufferString;
            }
            else
            {
                return "?";
            }
            letter = word[0];
            decryptedLetter = letter;
            bufferString = word.Substring(1);
            word = bufferString;

            decryptedLetter = decryptedLetter - 249 + randomKey;
            if (decryptedLetter > 101) decryptedLetter -= 100;

            int limit = word.Length;
            limit /= (betweenDiluteLength + 1);

            for (int i = 0; i < limit; i++)
            {
                letter = System.Convert.ToChar((Convert.ToInt32(word[0]) - number - decryptedLetter));
                bufferString = decryptedWord + letter.ToString();
                decryptedWord = bufferString;
                bufferString = word.Substring(betweenDiluteLength + 1);
                word = bufferString;
                // The subtracted number cycles through 99, 101, ..., 149; after 26 characters it
                // reaches 151, which is reset to 99, so the 27th character uses 99 again.
                number += 2;
                if (number > 150) number = 99;
            }

            return (decryptedWord);
        }

        /// <summary>
        /// Skips two characters, then compares the third and fourth: the result is true only when
        /// the fourth character's code is exactly 91 above the third's, since the difference minus
        /// 90 must equal 1. A string shorter than four characters throws, which LoadUsers treats as
        /// a failed attempt.
        /// </summary>
        bool DeCryptBool(string encryptedText)
        {
            char encryptedChar;
            int decryptedChar = 0;
            string bufferString = "";

            bufferString = encryptedText.Substring(2);
            encryptedText = bufferString;
            encryptedChar = encryptedText[0];
            decryptedChar = encryptedChar;
            bufferString = encryptedText.Substring(1);
            encryptedText = bufferString;
            encryptedChar = encryptedText[0];

            decryptedChar = encryptedChar - decryptedChar - 90;

            if (decryptedChar == 1) return true;

            return false;
        }

        string HistoryAdd(DatabaseConnections db, string userName, DateTime dateTime, string tableName, string tableID)
        {
            string historyID = "";

            SqlConnection sqlDatabase = new SqlConnection();
            sqlDatabase = ConnectToDatabase(db);

            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlDatabase;
                sqlCommand.CommandType = CommandType.Text;

                string strText = "";
                strText = "INSERT INTO " +
                                "[History] (" +
                                "[Active]," +
                                "[TableName]," +
                                "[TableID]," +
                                "[DateCreated]," +
                                "[UserCreated]" +
                            ") VALUES(" +
                                "'True', @TableName, @TableID, @DateCreated, @UserCreated" +
                            "); select @@identity as IdentityNo8";
                
                sqlCommand.CommandText = strText;
                sqlCommand.Parameters.AddWithValue("@TableName", tableName ?? "");
                sqlCommand.Parameters.AddWithValue("@TableID", tableID ?? "");
                // The timestamp is sent as invariant-culture text in the form MM/dd/yyyy HH:mm:ss
                // and converted by SQL Server.
                sqlCommand.Parameters.AddWithValue("@DateCreated", ConvertToSqlDateTime(dateTime));
                sqlCommand.Parameters.AddWithValue("@UserCreated", userName ?? "");
                sqlDatabase.Open();
                SqlDataReader sqlReader = sqlCommand.ExecuteReader();

                if (sqlReader.HasRows == true)
                {
                    sqlReader.Read();
                    historyID = sqlReader["IdentityNo8"].ToString();
                }
            }
            catch (SqlException exception)
            {
                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                return "";
            }
            finally
            {
                sqlDatabase.Close();
            }

            return historyID;
        }

        /// <summary>
        /// Reads the current value of columnName in the row of tableName whose key column is
        /// tableName + "ID", e.g. CustomerID, and compares it with compareValue. If they differ, an
        /// insert of the old value into HistoryFloat is queued in strHistorySqlQuery. Returns true
        /// only when a row was queued.
        /// </summary>
        bool HistoryAddFloat(DatabaseConnections db, string historyID, DateTime dateTime, string tableName, string tableID, string columnName, string compareValue)
        {
            SqlConnection sqlDatabase = new SqlConnection();
            sqlDatabase = ConnectToDatabase(db);

            string databaseValue = "";
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlDatabase;
                sqlCommand.CommandType = CommandType.Text;

                string strText = "";
                strText = "SELECT " +
                                QuoteSqlName(columnName) +
                            " FROM " + tableName +
                            " WHERE " + tableName + "ID = @TableID";
                sqlCommand.CommandText = strText;
                sqlCommand.Parameters.AddWithValue("@TableID", tableID ?? "");
                sqlDatabase.Open();
                SqlDataReader sqlReader = sqlCommand.ExecuteReader();

                if (sqlReader.HasRows == true)
                {
                    sqlReader.Read();
                    databaseValue = sqlReader[columnName].ToString();
                }
            }
            catch (SqlException exception)
            {
                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                return false;
            }
            finally
            {
                sqlDatabase.Close();
            }

            // Both sides get commas turned into dots and are then filtered by GetDoubleFromString
            // without parsing. "1,50" and "1.50" therefore compare equal, while "1.5" and "1.50"
            // differ and are queued.
            if (GetDoubleFromString(databaseValue.Replace(",", "."), true) == GetDoubleFromString(compareValue.Replace(",", "."), true))
            {
                return false;
            }

            // The batch runs later as one unparameterised command, so values are embedded as
            // quoted literals with their quotes doubled by EscapeSqlText.
            if (strHistorySqlQuery != "") strHistorySqlQuery += " ; ";
            strHistorySqlQuery = strHistorySqlQuery + "INSERT INTO " +
                            "[HistoryFloat] (" +
                            "[Active]," +
                            "[HistoryID]," +
                            "[ColumnName]," +
                            "[Value]" +
                        ") VALUES('" +
                            "True', '" + EscapeSqlText(historyID) + "', '" + EscapeSqlText(columnName) + "', '" +
                            EscapeSqlText(databaseValue.Replace(",", ".")) +
                        "')";

            return true;
        }

        /// <summary>
        /// Same read-compare-queue steps as HistoryAddFloat, but compares text: the stored value
        /// must equal the trimmed compareValue, so "5" matches " 5 " but not "05".
        /// </summary>
        bool HistoryAddInt(DatabaseConnections db, string historyID, DateTime dateTime, string tableName, string tableID, string columnName, string compareValue)
        {
            SqlConnection sqlDatabase = new SqlConnection();
            sqlDatabase = ConnectToDatabase(db);

            string databaseValue = "";
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlDatabase;
                sqlCommand.CommandType = CommandType.Text;

                string strText = "";
                strText = "SELECT " +
                                QuoteSqlName(columnName) +
                            " FROM " + tableName +
                            " WHERE " + tableName + "ID = @TableID";
                sqlCommand.CommandText = strText;
                sqlCommand.Parameters.AddWithValue("@TableID", tableID ?? "");
                sqlDatabase.Open();
                SqlDataReader sqlReader = sqlCommand.ExecuteReader();

                if (sqlReader.HasRows == true)
                {
                    sqlReader.Read();
                    databaseValue = sqlReader[columnName].ToString();
                }
            }
            catch (SqlException exception)
            {
                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                return false;
            }
            finally
            {
                sqlDatabase.Close();
            }

            if (databaseValue == compareValue.Trim())
            {
                return false;
            }

            if (strHistorySqlQuery != "") strHistorySqlQuery += " ; ";
            strHistorySqlQuery = strHistorySqlQuery + "INSERT INTO " +
                            "[HistoryInt] (" +
                            "[Active]," +
                            "[HistoryID]," +
                            "[ColumnName]," +
                            "[Value]" +
                        ") VALUES('" +
                            "True', '" + EscapeSqlText(historyID) + "', '" + EscapeSqlText(columnName) + "', '" +
                            EscapeSqlText(databaseValue) +
                        "')";

            return true;
        }

        /// <summary>
        /// Same pattern for dates. The stored value round-trips through current-culture text, so
        /// any time parts that text omits do not take part in the comparison. If no row is found,
        /// the current time stands in for the stored value. Only the date part, as MM/dd/yyyy, is
        /// written to HistoryDate.
        /// </summary>
        bool HistoryAddDate(DatabaseConnections db, string historyID, DateTime dateTime, string tableName, string tableID, string columnName, DateTime compareValue)
        {
            SqlConnection sqlDatabase = new SqlConnection();
            sqlDatabase = ConnectToDatabase(db);

            DateTime databaseValue = DateTime.Now;
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlDatabase;
                sqlCommand.CommandType = CommandType.Text;

                string strText = "";
                strText = "SELECT " +
                                QuoteSqlName(columnName) +
                            " FROM " + tableName +
                            " WHERE " + tableName + "ID = @TableID";
                sqlCommand.CommandText = strText;
                sqlCommand.Parameters.AddWithValue("@TableID", tableID ?? "");
                sqlDatabase.Open();
                SqlDataReader sqlReader = sqlCommand.ExecuteReader();

                if (sqlReader.HasRows == true)
                {
                    sqlReader.Read();
                    databaseValue = Convert.ToDateTime(sqlReader[columnName].ToString());
                }
            }
            catch (SqlException exception)
            {
                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                return false;
            }
            finally
            {
                sqlDatabase.Close();
            }

            if (databaseValue == compareValue)
            {
                return false;
            }

            if (strHistorySqlQuery != "") strHistorySqlQuery += " ; ";
            strHistorySqlQuery = strHistorySqlQuery + "INSERT INTO " +
                            "[HistoryDate] (" +
                            "[Active]," +
                            "[HistoryID]," +
                            "[ColumnName]," +
                            "[Value]" +
                        ") VALUES('" +
                            "True', '" + EscapeSqlText(historyID) + "', '" + EscapeSqlText(columnName) + "', '" +
                            ConvertToSqlDate(databaseValue) +
                        "')";

            return true;
        }

        /// <summary>
        /// Same pattern for text columns with an exact, case-sensitive comparison. The old value is
        /// queued into a history table sized by its length.
        /// </summary>
        bool HistoryAddNvarchar(DatabaseConnections db, string historyID, DateTime dateTime, string tableName, string tableID, string columnName, string compareValue)
        {
            SqlConnection sqlDatabase = new SqlConnection();
            sqlDatabase = ConnectToDatabase(db);

            string databaseValue = "";
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlDatabase;
                sqlCommand.CommandType = CommandType.Text;

                string strText = "";
                strText = "SELECT " +
                                QuoteSqlName(columnName) +
                            " FROM " + tableName +
                            " WHERE " + tableName + "ID = @TableID";
                sqlCommand.CommandText = strText;
                sqlCommand.Parameters.AddWithValue("@TableID", tableID ?? "");
                sqlDatabase.Open();
                SqlDataReader sqlReader = sqlCommand.ExecuteReader();

                if (sqlReader.HasRows == true)
                {
                    sqlReader.Read();
                    databaseValue = sqlReader[columnName].ToString();
                }
            }
            catch (SqlException exception)
            {
                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                return false;
            }
            finally
            {
                sqlDatabase.Close();
            }

            if (databaseValue == compareValue)
            {
                return false;
            }

            string historyTable = "";
            // Length buckets: 2000 or more goes to HistoryNvarchar4000, 300–1999 to
            // HistoryNvarchar2000, 100–299 to HistoryNvarchar300, 30–99 to HistoryNvarchar100,
            // 1–29 to HistoryNvarchar30, and 0 to HistoryNvarchar0. A 150-character old value
            // lands in HistoryNvarchar300.
            if (databaseValue.Length >= 2000)
            {
                historyTable = "HistoryNvarchar4000";
            }
            else if (databaseValue.Length >= 300)
            {
                historyTable = "HistoryNvarchar2000";
            }
            else if (databaseValue.Length >= 100)
            {
                historyTable = "HistoryNvarchar300";
            }
            else if (databaseValue.Length >= 30)
            {
                historyTable = "HistoryNvarchar100";
            }
            else if (databaseValue.Length >= 1)
            {
                historyTable = "HistoryNvarchar30";
            }
            else if (databaseValue.Length == 0)
            {
                historyTable = "HistoryNvarchar0";
            }
            else
            {
                return false;
            }

            if (strHistorySqlQuery != "") strHistorySqlQuery += " ; ";
            strHistorySqlQuery = strHistorySqlQuery + "INSERT INTO " +
                            "[" + historyTable + "] (" +
                            "[Active]," +
                            "[HistoryID]," +
                            "[ColumnName]," +
                            "[Value]" +
                        ") VALUES('" +
                            "True', '" + EscapeSqlText(historyID) + "', '" + EscapeSqlText(columnName) + "', '" +
                            EscapeSqlText(databaseValue) +
                        "')";

            return true;
        }

        /// <summary>
        /// Same pattern for bit columns: the stored value's text, such as "True", is parsed with
        /// Convert.ToBoolean and compared with compareValue. An empty stored value throws
        /// FormatException out of this method, which UpdateValue's catch absorbs.
        /// </summary>
        bool HistoryAddBoolean(DatabaseConnections db, string historyID, DateTime dateTime, string tableName, string tableID, string columnName, bool compareValue)
        {
            SqlConnection sqlDatabase = new SqlConnection();
            sqlDatabase = ConnectToDatabase(db);

            string databaseValue = "";
            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlDatabase;
                sqlCommand.CommandType = CommandType.Text;

                string strText = "";
                strText = "SELECT " +
                                QuoteSqlName(columnName) +
                            " FROM " + tableName +
                            " WHERE " + tableName + "ID = @TableID";
                sqlCommand.CommandText = strText;
                sqlCommand.Parameters.AddWithValue("@TableID", tableID ?? "");
                sqlDatabase.Open();
                SqlDataReader sqlReader = sqlCommand.ExecuteReader();

                if (sqlReader.HasRows == true)
                {
                    sqlReader.Read();
                    databaseValue = sqlReader[columnName].ToString();
                }
            }
            catch (SqlException exception)
            {
                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                return false;
            }
            finally
            {
                sqlDatabase.Close();
            }

            if (Convert.ToBoolean(databaseValue) == compareValue)
            {
                return false;
            }

            if (strHistorySqlQuery != "") strHistorySqlQuery += " ; ";
            strHistorySqlQuery = strHistorySqlQuery + "INSERT INTO " +
                            "[HistoryBoolean] (" +
                            "[Active]," +
                            "[HistoryID]," +
                            "[ColumnName]," +
                            "[Value]" +
                        ") VALUES('" +
                            "True', '" + EscapeSqlText(historyID) + "', '" + EscapeSqlText(columnName) + "', '" +
                            EscapeSqlText(databaseValue) +
                        "')";

            return true;
        }

        /// <summary>
        /// Executes the whole queued batch as one command. The queue is cleared in finally whether
        /// the batch succeeded or failed, so a failed batch is logged and dropped. Returns false
        /// without connecting when nothing is queued.
        /// </summary>
        bool HistoryInsertSqlQuery(DatabaseConnections db)
        {
            if (strHistorySqlQuery.Trim() == "") return false;

            SqlConnection sqlDatabase = new SqlConnection();
            sqlDatabase = ConnectToDatabase(db);

            try
            {
                SqlCommand sqlCommand = new SqlCommand();
                sqlCommand.Connection = sqlDatabase;
                sqlCommand.CommandType = CommandType.Text;
                sqlCommand.CommandText = strHistorySqlQuery;
                sqlDatabase.Open();
                int rows = sqlCommand.ExecuteNonQuery();
            }
            catch (SqlException exception)
            {
                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
                return false;
            }
            finally
            {
                strHistorySqlQuery = "";
                sqlDatabase.Close();
            }

            return true;
        }

        /// <summary>
        /// Keeps only digits, a leading minus when allowNegative is true and it is the first
        /// character after trimming, and the first comma or dot; everything else is dropped. For
        /// example, "-1 234,5.6" with allowNegative becomes "-1234,56". With max 0 that filtered
        /// text is returned unparsed.
        /// </summary>
        string GetDoubleFromString(string s, bool allowNegative, double max)
        {
            s = s.Trim();
            string r = "";
            string t = "";
            bool dotAdded = false;

            for (short i = 0; i < s.Length; i++)
            {
                t = s.Substring(i, 1);
                if (t == "0" || t == "1" || t == "2" || t == "3" || t == "4" || t == "5" || t == "6" || t == "7" || t == "8" || t == "9" || (t == "-" && allowNegative == true && i == 0))
                {
                    r += t;
                }
                else
                {
                    if ((t == "," || t == ".") && dotAdded == false)
                    {
                        r += t;
                        dotAdded = true;
                    }
                }
            }

            // With a non-zero max, the separator is switched to the one the current culture prints
            // for 12.34, then the text is parsed. Unparsable text becomes 0, and the number is
            // clamped to ±max, or to 0..max without negatives. For example, "250" with max 100
            // yields "100".
            if (max != 0)
            {
                double number = 12.34;
                string text = number.ToString();
                if (text.Contains(","))
                {
                    r = r.Replace(".", ",");
                }
                else if (text.Contains("."))
                {
                    r = r.Replace(",", ".");
                }

                double check = 0;

                try
                {
                    check = Convert.ToDouble(r);
                }
                catch (Exception) {}

                if (check > max) check = max;
                if (allowNegative && check < -max) check = -max;
                if (!allowNegative && check < 0) check = 0;

                r = check.ToString();
            }

            return r;
        }

        /// <summary>
        /// Negative signs are dropped and no clamping or parsing takes place.
        /// </summary>
        string GetDoubleFromString(string s)
        {
            return GetDoubleFromString(s, false);
        }

        string GetDoubleFromString(string s, bool allowNegative)
        {
            return GetDoubleFromString(s, allowNegative, 0);
        }

        /// <summary>
        /// Invariant general format MM/dd/yyyy HH:mm:ss, independent of the thread culture that
        /// LoadSettings may have set.
        /// </summary>
        string ConvertToSqlDateTime(DateTime dateTime)
        {
            return dateTime.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant short date, MM/dd/yyyy, with no time part.
        /// </summary>
        string ConvertToSqlDate(DateTime dateTime)
        {
            return dateTime.ToString("d", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket, so "a]b" becomes "[a]]b]" and
        /// SQL Server reads it as one identifier. Null becomes "[]".
        /// </summary>
        string QuoteSqlName(string name)
        {
            if (name == null) name = "";
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes for use inside '...' literals: O'Neil becomes O''Neil. Null
        /// becomes an empty string.
        /// </summary>
        string EscapeSqlText(string text)
        {
            if (text == null) text = "";
            return text.Replace("'", "''");
        }

        /// <summary>
        /// Appends three length-prefixed strings to ErrorLog.bin in the BIN folder: the time in the
        /// current culture, a source tag and the message. Three attempts are made 200 ms apart, and
        /// it returns false instead of throwing if all fail.
        /// </summary>
        bool SaveErrorLogEntry(DateTime dateTime, string internalError, string exceptionError)
        {
            // Only a null value triggers the lookup, so once GetMainDirectory has stored "" the
            // path becomes "\BIN\" relative to the current drive root.
            if (mainDirectory == null) mainDirectory = GetMainDirectory();
            string directory = mainDirectory + "\\BIN\\";

            for (int timeOut = 0; timeOut < 3; timeOut++)
            {
                FileStream fileStream = null;
                try
                {
                    fileStream = new FileStream(directory + "ErrorLog.bin", FileMode.Append);
                    BinaryWriter writeBinary = new BinaryWriter(fileStream);

                    writeBinary.Write(dateTime.ToString());
                    writeBinary.Write(internalError);
                    writeBinary.Write(exceptionError);

                    fileStream.Close();
                    return true;
                }
                catch (Exception)
                {
                    try { if (fileStream != null) fileStream.Close(); } catch (Exception) { }
                    System.Threading.Thread.Sleep(200);
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the "Folder" value of a subkey under HKEY_CLASSES_ROOT. A missing subkey or value
        /// makes the lookup throw; the error is logged and "" is returned. The loaders cache the
        /// result in mainDirectory, and an empty result makes them look it up again on their next
        /// call.
        /// </summary>
        string GetMainDirectory()
        {
            RegistryKey key1 = Registry.ClassesRoot;
            RegistryKey key2;
            key2 = key1.OpenSubKey("TeldeLio.Install\\");

            string directory = "";

            try
            {
                directory = key2.GetValue("Folder").ToString();
            }
            catch (Exception exception)
            {
                // Marks the folder as looked up, so that the log entry does not look it up again.
                mainDirectory = "";
                SaveErrorLogEntry(DateTime.Now, "Web Service", exception.Message);
            }

            if (directory != null)
            {
                return (directory);
            }
            else
            {
                return "";
            }
        }
    }
}
