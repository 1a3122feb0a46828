/*
 * Drives the installer form the way the server program launches it: the static constructor puts
 * stubs/appcmd first on PATH once, and each test gets a fresh instance with its own appcmd state
 * folder, install root and server folder holding a copy of the built web service. Start writes
 * language.txt, sets the process's command line and shows the form, collecting every dialog it
 * raises. Tests then set text boxes or pre-create sites with Appcmd, invoke private handlers and
 * compare the status text, dialogs and files with exact English strings. Dispose ends the
 * processes that appcmd recorded and releases the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;
using static Tests.TestSupport;

namespace Tests
{
    /// <summary>
    /// The installer as the server program launches it, inside the test run's own network
    /// namespace, with the appcmd stand-in on PATH and its state in a folder of each test's own.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Four levels above the test assembly's folder, the base from which stubs/appcmd and
        /// 001_DrabeRo's built WebService folder are found.
        /// </summary>
        static readonly string Repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// Compared word for word with what CloseDialogs collects, so any change to the installer's
        /// wording must be made here too.
        /// </summary>
        const string Question = "There is already a website with similar identity. Do you want to continue to install TeldeLioService?";
        const string FailedTest = "The web service may have been installed but a test of this failed. Try installing again. If this message appears after several installation attempts, the web service must be installed and / or tested manually. Consult the manual for more information on manual installation and testing.";

        /// <summary>
        /// Passed to appcmd through APPCMD_STATE; sites appear below it as sites/NAME, and Dispose
        /// searches it for pid files.
        /// </summary>
        readonly string state = NewFolder("appcmd");
        /// <summary>
        /// Holds language.txt; the first command-line argument names EXE\ZalmeVan.exe inside it.
        /// </summary>
        readonly string installRoot = NewFolder("teldelio");
        readonly ServerFolder server = new ServerFolder();
        /// <summary>
        /// Set by Start; stays null in a test that never starts the form, which Dispose allows for.
        /// </summary>
        AllaTor.Form1 form;

        /// <summary>
        /// Runs once per test run, so PATH gains the folder a single time; the colon is the Unix
        /// path separator.
        /// </summary>
        static InstallerTests()
        {
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repository, "stubs/appcmd") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test points APPCMD_STATE at its own
        /// empty folder and gets its own WebService copy, which the form's default folder names.
        /// </summary>
        public InstallerTests()
        {
            Environment.SetEnvironmentVariable("APPCMD_STATE", state);
            CopyFolder(Path.Combine(Repository, "001_DrabeRo/bin/Debug/net48/WebService"), Path.Combine(server.Folder, "WebService"));
        }

        /// <summary>
        /// xUnit calls this after each test, so no site process from one test is still running when
        /// the next one starts.
        /// </summary>
        public void Dispose()
        {
            // SIGTERM, so that nginx's master stops its workers too.
            foreach (string pid in Directory.GetFiles(state, "*.pid", SearchOption.AllDirectories))
            {
                Process.Start("kill", File.ReadAllText(pid).Trim()).WaitForExit();
            }
            if (form != null) form.Dispose();
        }

        /// <summary>
        /// Resolved from the running Mono runtime itself; it replaces the arguments the process
        /// reports, so the form reads the command line given in Start.
        /// </summary>
        [DllImport("__Internal")]
        static extern int mono_runtime_set_main_args(int argc, string[] argv);

        /// <summary>
        /// Starts the form with the command line that the server program gives, the installer laid
        /// out as EXE\ZalmeVan.exe in the folder that holds language.txt; returns the dialogs shown.
        /// </summary>
        List<string> Start(string language, params string[] arguments)
        {
            // With null no file is written, and the form falls back to its default language,
            // Swedish in StartTakesTheLanguageFromLanguageTxt.
            if (language != null) Write(installRoot, "language.txt", language);
            List<string> commandLine = new List<string> { installRoot + @"\EXE\ZalmeVan.exe" };
            commandLine.AddRange(arguments);
            // Must come before the form is built, since the form reads its arguments then.
            mono_runtime_set_main_args(commandLine.Count, commandLine.ToArray());

            form = new AllaTor.Form1();
            // Show runs inside CloseDialogs so that message boxes raised while the form loads are
            // closed and returned, not left waiting.
            return CloseDialogs(form.Show);
        }

        /// <summary>
        /// File.Copy does not overwrite, which holds because the target is a new folder per test.
        /// </summary>
        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from)) CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        /// <summary>
        /// Reading standard output to its end before WaitForExit keeps a full output pipe from
        /// blocking the child.
        /// </summary>
        static void Appcmd(string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(Path.Combine(Repository, "stubs/appcmd/inetsrv/appcmd.exe"), arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }

        TextBox Box(string name)
        {
            return Get<TextBox>(form, name);
        }

        [Fact]
        public void StartWithTheLaunchKeyFillsTheDefaultsAndValidates()
        {
            // The default folder is the server folder with \WebService appended Windows-style, and
            // that is the copied service.
            Assert.Empty(Start("language=en", "YOUR_LAUNCH_KEY", server.Folder));

            Assert.Equal(new[] { "TeldeLio", "TeldeLioService", "2", "85", server.Folder + @"\WebService" },
                new[] { Box("textBoxSite").Text, Box("textBoxName").Text, Box("textBoxId").Text, Box("textBoxPort").Text, Box("textBoxFolder").Text });
            Assert.Equal("Ready to install!", Box("textBoxStatus").Text);
            Assert.Equal("Installation of Web Services", form.Text);
            Assert.True(Get<Button>(form, "buttonOK").Enabled);
        }

        /// <summary>
        /// First row gives a key other than YOUR_LAUNCH_KEY with both arguments; second gives the
        /// right key but no server folder.
        /// </summary>
        [Theory]
        [InlineData("Incorrect key!", "YOUR_LAUNCH_KEY2", "SERVERFOLDER")]
        [InlineData("Command line arguments are missing.", "YOUR_LAUNCH_KEY")]
        public void StartRefusesAWrongKeyOrMissingArguments(string message, params string[] arguments)
        {
            Assert.Equal(new[] { message }, Start("language=en", arguments));

            Assert.False(form.Visible);
        }

        /// <summary>
        /// Accepts spaces around the equals sign and an upper-case code; without language.txt the
        /// texts are Swedish.
        /// </summary>
        [Theory]
        [InlineData("Language = FI", "Web-palveluiden asennus", "Asenna")]
        [InlineData(null, "Installation av Webbservice", "Installera")]
        public void StartTakesTheLanguageFromLanguageTxt(string language, string title, string install)
        {
            Start(language, "YOUR_LAUNCH_KEY", server.Folder);

            Assert.Equal(title, form.Text);
            Assert.Equal(install, Get<Button>(form, "buttonOK").Text);
        }

        /// <summary>
        /// Each row breaks one field and the fields are checked in the order site, name, ID, port,
        /// folder. A blank name counts as empty, "2x" gets the range message, and the last row
        /// shows both upper bounds accepted.
        /// </summary>
        [Theory]
        [InlineData("", "S", "2", "85", "web", "'Website' must have a value.")]
        [InlineData("T", " ", "2", "85", "web", "'Name' must have a value.")]
        [InlineData("T", "S", "", "85", "web", "'ID' must have a value.")]
        [InlineData("T", "S", "1", "85", "web", "'ID' must be a value between 2 and 999999.")]
        [InlineData("T", "S", "1000000", "85", "web", "'ID' must be a value between 2 and 999999.")]
        [InlineData("T", "S", "2x", "85", "web", "'ID' must be a value between 2 and 999999.")]
        [InlineData("T", "S", "2", "", "web", "'Port' must have a value.")]
        [InlineData("T", "S", "2", "0", "web", "'Port' must be a value between 1 and 65535.")]
        [InlineData("T", "S", "2", "65536", "web", "'Port' must be a value between 1 and 65535.")]
        [InlineData("T", "S", "2", "85", "", "A directory must be entered.")]
        [InlineData("T", "S", "2", "85", "missing", "The specified directory is incorrect.")]
        [InlineData("T", "S", "2", "85", "empty", "The specified directory contains no valid web service files.")]
        [InlineData("T", "S", "999999", "65535", "web", "Ready to install!")]
        public void ValidationReportsTheFirstFailure(string site, string name, string id, string port, string folder, string status)
        {
            Start("language=en", "YOUR_LAUNCH_KEY", server.Folder);
            Box("textBoxSite").Text = site;
            Box("textBoxName").Text = name;
            Box("textBoxId").Text = id;
            Box("textBoxPort").Text = port;
            // Maps the folder case: web is the copied service, an empty string stays empty, and
            // any other name is a subfolder of the server folder.
            Box("textBoxFolder").Text = folder == "web" ? server.Folder + @"\WebService" : folder == "" ? "" : Path.Combine(server.Folder, folder);
            // Created only now, after the text is set, so it exists when ValidateForm runs next.
            if (folder == "empty") Directory.CreateDirectory(Path.Combine(server.Folder, folder));

            // Invoked directly because setting Text alone gives no final validation this test
            // relies on.
            Call(form, "ValidateForm");

            Assert.Equal(status, Box("textBoxStatus").Text);
            bool ready = status == "Ready to install!";
            // Green with OK enabled only for a ready form; every failure turns the status red and
            // disables OK.
            Assert.Equal(ready ? Color.ForestGreen : Color.Red, Box("textBoxStatus").ForeColor);
            Assert.Equal(ready, Get<Button>(form, "buttonOK").Enabled);
        }

        [Fact]
        public void BrowseFillsTheFolderAndValidatesAgain()
        {
            // A server folder that does not exist makes the default folder invalid, so the browse
            // has something to correct.
            Start("language=en", "YOUR_LAUNCH_KEY", server.Folder + "/none");
            Assert.Equal("The specified directory is incorrect.", Box("textBoxStatus").Text);
            // Set before the click because the handler takes the dialog's SelectedPath once
            // CloseDialogs closes it.
            Get<FolderBrowserDialog>(form, "folderBrowserDialog").SelectedPath = Path.Combine(server.Folder, "WebService");

            CloseDialogs(() => Handler(form, "buttonFolder_Click"));

            Assert.Equal(Path.Combine(server.Folder, "WebService"), Box("textBoxFolder").Text);
            Assert.Equal("Ready to install!", Box("textBoxStatus").Text);
        }

        [Fact]
        public void InstallStartsTheServicePingsItAndLogsItsLink()
        {
            Start("language=en", "YOUR_LAUNCH_KEY", server.Folder);

            // The service is started through appcmd, and the empty list means no dialog appeared.
            Assert.Empty(CloseDialogs(() => Handler(form, "buttonOK_Click")));

            // Port 85 and path TeldeLioService come from the form's defaults; the text below must
            // match exactly, double space included.
            const string link = "http://127.0.0.1:85/TeldeLioService/EconService.asmx";
            Assert.Equal("Web service has been installed. Use the following address for local access:\r\n\r\n" + link + "\r\n\r\nThe IP address  127.0.0.1 must be replaced with the computer's IP address on the network for network access.", Box("textBoxStatus").Text);
            Assert.False(Box("textBoxSite").Visible);
            Assert.False(Get<Button>(form, "buttonOK").Visible);
            Assert.Equal("Close", Get<Button>(form, "buttonCancel").Text);
            Assert.Equal(link + "\r\n", File.ReadAllText(Path.Combine(server.Folder, "Server/InstalledWebServiceLinks.txt")));
        }

        [Fact]
        public void InstallOnAnExistingSiteStopsWhenTheUserSaysNo()
        {
            // A site with the defaults' name, ID and port already exists, so the install asks
            // Question.
            Appcmd("add site /name:TeldeLio /id:2 /physicalPath:/tmp /bindings:http/*:85:");
            Start("language=en", "YOUR_LAUNCH_KEY", server.Folder);

            Assert.Equal(new[] { Question }, CloseDialogs(() => Handler(form, "buttonOK_Click"), DialogResult.No));

            // Answering No leaves the site's apps folder empty and keeps OK visible to try again.
            Assert.Empty(Directory.GetFiles(Path.Combine(state, "sites/TeldeLio/apps")));
            Assert.True(Get<Button>(form, "buttonOK").Visible);
        }

        [Fact]
        public void InstallOfAnExistingApplicationSaysSoAndStops()
        {
            Appcmd("add site /name:TeldeLio /id:2 /physicalPath:/tmp /bindings:http/*:85:");
            // The application already exists too, so after Yes the installer reports it and stops.
            Appcmd("add app /site.name:TeldeLio /path:/TeldeLioService /physicalPath:/tmp");
            Start("language=en", "YOUR_LAUNCH_KEY", server.Folder);

            Assert.Equal(new[] { Question, "An application with the name 'TeldeLioService' already exists." }, CloseDialogs(() => Handler(form, "buttonOK_Click"), DialogResult.Yes));

            // Neither the site's nginx.conf nor the links file is written once it has stopped.
            Assert.False(File.Exists(Path.Combine(state, "sites/TeldeLio/nginx.conf")));
            Assert.False(File.Exists(Path.Combine(server.Folder, "Server/InstalledWebServiceLinks.txt")));
        }

        [Fact]
        public void InstallOfAFolderWithoutTheServiceSaysItsTestFailed()
        {
            // A folder with an .asmx file but not the service, so the install goes ahead and only
            // its test call fails.
            Write(server.Folder, "Other/Other.asmx", "");
            Start("language=en", "YOUR_LAUNCH_KEY", server.Folder);
            Box("textBoxFolder").Text = server.Folder + @"\Other";
            Box("textBoxPort").Text = "86";

            Assert.Equal(new[] { FailedTest }, CloseDialogs(() => Handler(form, "buttonOK_Click")));

            // OK stays visible after the failure so the user can retry.
            Assert.True(Get<Button>(form, "buttonOK").Visible);
        }

        [Fact]
        public void CancelCloses()
        {
            Start("language=en", "YOUR_LAUNCH_KEY", server.Folder);

            // Cancel disposes the form instead of only hiding it.
            Handler(form, "buttonCancel_Click");

            Assert.True(form.IsDisposed);
        }
    }
}
