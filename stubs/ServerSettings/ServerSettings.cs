// Stand-in for the server program, which is not part of this project: it writes the settings
// files that the web service reads (Server\EEsrvset.bin, Server\Usdk.bin and BIN\EEset_Simple.bin)
// from plain values, in the format that Service1's LoadUsers, LoadServerKey and LoadSettings read,
// and sets the registry value (HKEY_CLASSES_ROOT\TeldeLio.Install, Folder) that points the
// service at the server folder.
//
//   mono ServerSettings.exe SERVERFOLDER [key:KEY] [culture:NAME] [database:NAME:FILE]
//       [hidden:NAME:FILE] [admin:USER:PASSWORD] [user:USER:PASSWORD:DATABASE1,DATABASE2]
//       [reader:USER:PASSWORD:DATABASE1,DATABASE2]
//
// database: is shown in the client, hidden: is not; admin: may use every database, user: and
// reader: the ones listed. user: may read and change customers, reader: may only read them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace ServerSettings
{
    public class User
    {
        public string Name = "";
        public string Password = "";
        public bool Admin;
        public string[] Databases = new string[0];
        public bool ChangeCustomers = true;
    }

    public class Database
    {
        public string Name = "";
        public string FileName = "";
        public bool ShowInClient = true;
    }

    public class Settings
    {
        public int PacketVersion = 15;
        public string Key = "";
        public string Culture = "en-US";
        public List<User> Users = new List<User>();
        public List<Database> Databases = new List<Database>();

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ServerSettings.exe SERVERFOLDER [key:KEY] [culture:NAME] [database:NAME:FILE] [hidden:NAME:FILE] [admin:USER:PASSWORD] [user:USER:PASSWORD:DATABASES] [reader:USER:PASSWORD:DATABASES]");
                return 2;
            }

            Settings settings = new Settings();
            for (int i = 1; i < args.Length; i++)
            {
                string[] part = args[i].Split(new[] { ':' }, 4);
                if (part[0] == "key") settings.Key = part[1];
                else if (part[0] == "culture") settings.Culture = part[1];
                else if (part[0] == "database" || part[0] == "hidden") settings.Databases.Add(new Database { Name = part[1], FileName = part[2], ShowInClient = part[0] == "database" });
                else if (part[0] == "admin") settings.Users.Add(new User { Name = part[1], Password = part[2], Admin = true });
                else if (part[0] == "user" || part[0] == "reader") settings.Users.Add(new User { Name = part[1], Password = part[2], Databases = part.Length > 3 ? part[3].Split(',') : new string[0], ChangeCustomers = part[0] == "user" });
                else
                {
                    Console.Error.WriteLine("unknown value: " + args[i]);
                    return 2;
                }
            }

            settings.Write(args[0]);
            Console.WriteLine("settings written to " + args[0]);
            return 0;
        }

        /// <summary>Writes the three files under the server folder and points the registry at it.</summary>
        public void Write(string folder)
        {
            folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(Path.Combine(folder, "Server"));
            Directory.CreateDirectory(Path.Combine(folder, "BIN"));

            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(folder, "Server", "EEsrvset.bin"))))
            {
                WriteServerSettings(writer);
            }

            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(folder, "Server", "Usdk.bin"))))
            {
                writer.Write("Usdk" + PacketVersion.ToString("00"));
                writer.Write("");
                writer.Write(Encrypt(Key));
            }

            using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(folder, "BIN", "EEset_Simple.bin"))))
            {
                writer.Write("EEset" + PacketVersion.ToString("00"));
                writer.Write(Culture);
            }

            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("TeldeLio.Install"))
            {
                key.SetValue("Folder", folder);
            }
        }

        /// <summary>Users, database connections and backups, each block as far as the packet version goes.</summary>
        void WriteServerSettings(BinaryWriter writer)
        {
            int version = PacketVersion;
            writer.Write("EEsrv" + version.ToString("00"));

            writer.Write(Users.Count.ToString());
            foreach (User user in Users)
            {
                writer.Write(Encrypt(user.Name));
                writer.Write(Encrypt(user.Name));
                writer.Write(Encrypt(user.Password));
                writer.Write(Encrypt("0"));
                writer.Write(Encrypt(user.Admin));
                if (version >= 7)
                {
                    writer.Write(Encrypt(user.Databases.Length.ToString()));
                    foreach (string database in user.Databases) writer.Write(Encrypt(database));
                }
                if (version >= 9) writer.Write(Encrypt("-1"));

                // Customer, template, order, bill, payment, verification, company and ticket
                // rights (read, save new, save changes, delete), with the maximum number of search
                // results after customer, order, bill and payment; then document and offer. Only the
                // customer rights are given: full, or read only.
                int accessBlocks = 8 + (version >= 2 ? 1 : 0) + (version >= 15 ? 1 : 0);
                int[] blocksWithMaximum = { 0, 2, 3, 4, 8, 9 };
                for (int block = 0; block < accessBlocks; block++)
                {
                    for (int right = 0; right < 4; right++) writer.Write(Encrypt(block == 0 && (right == 0 || user.ChangeCustomers) ? "2" : "0"));
                    if (Array.IndexOf(blocksWithMaximum, block) >= 0) writer.Write(Encrypt("1"));
                }

                int flags = 3;
                if (version >= 4) flags += 3 + (version >= 5 ? 1 : 0) + (version >= 8 ? 1 : 0) + 10 + (version >= 5 ? 1 : 0);
                for (int flag = 0; flag < flags; flag++) writer.Write(Encrypt(false));
            }

            writer.Write(Databases.Count.ToString());
            foreach (Database database in Databases)
            {
                writer.Write(Encrypt(database.Name));
                writer.Write(Encrypt(database.FileName));
                writer.Write(Encrypt(""));
                writer.Write(Encrypt(true));
                writer.Write(Encrypt(true));
                writer.Write(Encrypt("30"));
                if (version >= 3)
                {
                    writer.Write(Encrypt(true));
                    writer.Write(Encrypt(""));
                    writer.Write(Encrypt(""));
                }
                if (version >= 6) writer.Write(Encrypt(false));
                if (version >= 10) writer.Write(Encrypt(database.ShowInClient));
            }

            writer.Write("0");
        }

        /// <summary>
        /// The settings files' string form: four leading characters, a key character, then each
        /// character raised by a running number and the key, followed by two filler characters.
        /// </summary>
        static string Encrypt(string text)
        {
            const int key = 1;
            StringBuilder word = new StringBuilder("EEse");
            word.Append((char)(249 + key));
            int number = 99;
            foreach (char letter in text)
            {
                word.Append((char)(letter + number + key)).Append("..");
                number += 2;
                if (number > 150) number = 99;
            }
            return word.ToString();
        }

        /// <summary>The settings files' flag form: two leading characters, then a pair whose difference less 90 is 1 for true.</summary>
        static string Encrypt(bool value)
        {
            return "EE" + "A" + (char)('A' + 90 + (value ? 1 : 0));
        }
    }
}
