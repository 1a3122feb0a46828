/*
 * Updates an installed EconExact program from files shipped beside this executable, through a
 * single fixed-size Windows Forms window. On first activation the form finds the install folder,
 * either from the registry uninstall entry or from a folder picker whose choice must contain
 * EE.exe and EEsrv.exe. It then reads the UI language from language.txt there, force-ends the
 * program's processes, and warns if its named mutexes still exist. It also compares the installed
 * and patch four-part versions to decide whether the Patch button stays enabled. Clicking Patch
 * replays the CreateDirectory and File steps listed in InstallSources\InstallInfo.xml into the
 * install folder and then disables itself; Close may relaunch EE.exe.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EkonomiPatch
{
    /// <summary>
    /// Every step runs on the UI thread, so registry reads, taskkill waits, Sleep calls and file
    /// copies all block the window while they run; Refresh is called before long steps so pending
    /// text is painted first.
    /// </summary>
    public class Form1 : Form
    {
        System.ComponentModel.IContainer components;
        /// <summary>
        /// Hidden at load and used only as a log that collects the install path and both version
        /// strings, each on a new line prefixed with ':::'.
        /// </summary>
        TextBox textBox;
        ProgressBar progressBar;
        Label labelInstall;
        Button buttonPatch;
        Button buttonClose;
        FolderBrowserDialog folderBrowserDialog;
        Panel panel1;
        /// <summary>
        /// Two-letter code read from language.txt in the install folder; 'en', 'no', 'de' and 'fi'
        /// pick their texts, and any other value, including empty, falls to the Swedish texts in
        /// each final else.
        /// </summary>
        string selectedLanguage;
        /// <summary>
        /// Install folder ending in a backslash once Activated has set it, so file names can be
        /// appended directly; null until then.
        /// </summary>
        string installDirectory;
        /// <summary>
        /// Folder of this executable with a trailing backslash; every InstallSources path is
        /// resolved against it.
        /// </summary>
        string currentDirectory;
        /// <summary>
        /// Set on the first Activated event so the setup sequence runs once, even though dialogs
        /// and message boxes reactivate the form later.
        /// </summary>
        bool formActivated;

        /// <summary>
        /// All controls and event wiring, including the Load and Activated handlers, come from
        /// InitializeComponent.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Load runs before the first Activated event, so the wait cursor and the disabled Patch
        /// button are in place while Activated does its checks.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            ProcessStart();

            BackColor = Color.FromArgb(222, 227, 255);
            this.formActivated = false;

            this.buttonPatch.Enabled = false;

            this.currentDirectory = "";

            // Element 0 of the command-line arguments is the program path; its folder plus a
            // backslash gives C:\Patch\ for C:\Patch\setup.exe.
            this.currentDirectory = System.IO.Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + @"\";

            this.textBox.Visible = false;
        }

        /// <summary>
        /// Runs the whole detect, close, check and compare sequence once; later activations return
        /// at the guard.
        /// </summary>
        private void Form1_Activated(object sender, EventArgs e)
        {
            if (this.formActivated == true)
            {
                return;
            }

            // The flag is set before anything that can show a dialog, since closing a dialog
            // raises Activated again and would otherwise restart the sequence.
            this.formActivated = true;
            // Paints the window before the blocking registry and file work below.
            this.Refresh();

            // The registry is consulted only while no folder is known; the 64-bit view is tried
            // first, and the 32-bit view only when the uninstall key is not found there.
            if (this.installDirectory == "" || this.installDirectory == null)
            {
                Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

                Microsoft.Win32.RegistryKey regSubKey = regKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{71A1199E-E041-4832-904E-02D4E4E2C03E}");
                if (regSubKey == null)
                {
                    regKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
                    regSubKey = regKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{71A1199E-E041-4832-904E-02D4E4E2C03E}");
                }

                // A missing key or a missing InstallLocation value leaves installDirectory unset,
                // which leads to the folder picker below.
                if (regSubKey != null && regSubKey.GetValue("InstallLocation") != null)
                {
                    this.installDirectory = regSubKey.GetValue("InstallLocation").ToString();
                }
            }

            if (!string.IsNullOrEmpty(this.installDirectory))
            {
                // Appends a trailing backslash when absent, so C:\EE becomes C:\EE\ and later
                // concatenations such as + "EE.exe" form valid paths.
                if (this.installDirectory.Substring(this.installDirectory.Length - 1, 1) != @"\")
                {
                    this.installDirectory = this.installDirectory + @"\";
                }
            }

            this.selectedLanguage = "";
            try
            {
                // The file is expected to hold key=value; the text after the first '=' is trimmed
                // and lowercased, so 'language = EN' gives 'en'. A missing file or a missing '='
                // throws and is ignored, and any unmatched value selects the Swedish texts.
                this.selectedLanguage = System.IO.File.ReadAllText(this.installDirectory + @"language.txt");
                this.selectedLanguage = this.selectedLanguage.Split('=')[1].Trim().ToLower();
            }
            catch (Exception)
            {
            }

            // Without a folder from the registry the user must pick one; the dialog text and the
            // error message are localised before the dialog is shown.
            if (string.IsNullOrEmpty(this.installDirectory))
            {
                ProcessStop();
                if (this.selectedLanguage == "en")
                {
                    this.folderBrowserDialog.Description = "Select installation folder";
                }
                else if (this.selectedLanguage == "no")
                {
                    this.folderBrowserDialog.Description = "Velg installasjonsmappe";
                }
                else if (this.selectedLanguage == "de")
                {
                    this.folderBrowserDialog.Description = "Vælg installationsmappe";
                }
                else if (this.selectedLanguage == "fi")
                {
                    this.folderBrowserDialog.Description = "Valitse asennuskansio";
                }
                else
                {
                    this.folderBrowserDialog.Description = "Välj installationsmapp";
                }

                string errMessage = "";
                if (this.selectedLanguage == "en")
                {
                    errMessage = "The current installation folder for EconExact must be selected.";
                }
                else if (this.selectedLanguage == "no")
                {
                    errMessage = "Den nåværende installasjonsmappen for EconExact må velges.";
                }
                else if (this.selectedLanguage == "de")
                {
                    errMessage = "Den nuværende installationsmappe til EconExact skal vælges.";
                }
                else if (this.selectedLanguage == "fi")
                {
                    errMessage = "EconExact nykyinen asennuskansio on valittava.";
                }
                else
                {
                    errMessage = "Den nuvarande installationsmappen för EconExact måste väljas.";
                }

                if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
                {
                    // A folder counts as valid only if both EE.exe and EEsrv.exe exist in it; a
                    // cancelled dialog, an empty path or a missing file shows the error and closes
                    // the form.
                    if (folderBrowserDialog.SelectedPath != "")
                    {
                        if (!System.IO.File.Exists(folderBrowserDialog.SelectedPath + @"\EE.exe") || !System.IO.File.Exists(folderBrowserDialog.SelectedPath + @"\EEsrv.exe"))
                        {
                            MessageBox.Show(errMessage, "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            this.Close();
                            return;
                        }
                        else
                        {
                            // A backslash is appended here, matching the handling of the registry
                            // path above.
                            this.installDirectory = folderBrowserDialog.SelectedPath + @"\";
                        }
                    }
                    else
                    {
                        MessageBox.Show(errMessage, "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        this.Close();
                        return;
                    }
                }
                else
                {
                    MessageBox.Show(errMessage, "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.Close();
                    return;
                }
            }

            // Retried only when the first read gave nothing, as happens when the folder was still
            // unknown at that point and has just been picked.
            if (this.selectedLanguage == "")
            {
                try
                {
                    this.selectedLanguage = System.IO.File.ReadAllText(this.installDirectory + @"language.txt");
                    this.selectedLanguage = this.selectedLanguage.Split('=')[1].Trim().ToLower();
                }
                catch (Exception)
                {
                }
            }

            if (this.selectedLanguage == "en")
            {
                this.buttonClose.Text = "Close";
            }
            else if (this.selectedLanguage == "no")
            {
                this.buttonClose.Text = "Lukk";
            }
            else if (this.selectedLanguage == "de")
            {
                this.buttonClose.Text = "Lukk";
            }
            else if (this.selectedLanguage == "fi")
            {
                this.buttonClose.Text = "Kiinni";
            }
            else
            {
                this.buttonClose.Text = "Stäng";
            }

            // flag tracks the mutex EconExact_C1 and flag2 the mutex EconExact_S1; both start true
            // and become false when their mutex cannot be opened.
            bool flag;
            bool flag2;

            flag = true;
            flag2 = true;

            ProcessStart();

            if (this.selectedLanguage == "en")
            {
                this.labelInstall.Text = "Closing EconExact and its components...";
            }
            else if (this.selectedLanguage == "no")
            {
                this.labelInstall.Text = "Lukker EconExact og dets komponenter...";
            }
            else if (this.selectedLanguage == "de")
            {
                this.labelInstall.Text = "Lukning af EconExact og dets komponenter...)";
            }
            else if (this.selectedLanguage == "fi")
            {
                this.labelInstall.Text = "EconExact ja sen komponentit sulkeutuvat...";
            }
            else
            {
                this.labelInstall.Text = "Stänger EconExact och dess komponenter...";
            }

            this.Refresh();

            // Blocks the UI thread for three seconds after the label has been painted and before
            // any process is ended.
            System.Threading.Thread.Sleep(3000);

            // Each of the five blocks ends one image name with taskkill /im <name> /f, with no
            // console window, and waits for it to exit. The exit code is not checked, and a
            // failure to start taskkill is swallowed.
            try
            {
                var kill = new System.Diagnostics.ProcessStartInfo();
                kill.FileName = "taskkill";
                kill.UseShellExecute = false;
                kill.RedirectStandardError = true;
                kill.RedirectStandardOutput = true;
                kill.Arguments = "/im EE.exe /f";
                kill.CreateNoWindow = true;

                var killProcess = System.Diagnostics.Process.Start(kill);

                killProcess.WaitForExit();
            }
            catch (Exception)
            {
            }

            try
            {
                var kill = new System.Diagnostics.ProcessStartInfo();
                kill.FileName = "taskkill";
                kill.UseShellExecute = false;
                kill.RedirectStandardError = true;
                kill.RedirectStandardOutput = true;
                kill.Arguments = "/im EEsrv.exe /f";
                kill.CreateNoWindow = true;

                var killProcess = System.Diagnostics.Process.Start(kill);

                killProcess.WaitForExit();
            }
            catch (Exception)
            {
            }

            try
            {
                var kill = new System.Diagnostics.ProcessStartInfo();
                kill.FileName = "taskkill";
                kill.UseShellExecute = false;
                kill.RedirectStandardError = true;
                kill.RedirectStandardOutput = true;
                kill.Arguments = "/im EElanguage.exe /f";
                kill.CreateNoWindow = true;

                var killProcess = System.Diagnostics.Process.Start(kill);

                killProcess.WaitForExit();
            }
            catch (Exception)
            {
            }

            try
            {
                var kill = new System.Diagnostics.ProcessStartInfo();
                kill.FileName = "taskkill";
                kill.UseShellExecute = false;
                kill.RedirectStandardError = true;
                kill.RedirectStandardOutput = true;
                kill.Arguments = "/im EEreg.exe /f";
                kill.CreateNoWindow = true;

                var killProcess = System.Diagnostics.Process.Start(kill);

                killProcess.WaitForExit();
            }
            catch (Exception)
            {
            }

            try
            {
                var kill = new System.Diagnostics.ProcessStartInfo();
                kill.FileName = "taskkill";
                kill.UseShellExecute = false;
                kill.RedirectStandardError = true;
                kill.RedirectStandardOutput = true;
                kill.Arguments = "/im EEwsinst.exe /f";
                kill.CreateNoWindow = true;

                var killProcess = System.Diagnostics.Process.Start(kill);

                killProcess.WaitForExit();
            }
            catch (Exception)
            {
            }

            // A half-second pause separates the last taskkill from the mutex checks below.
            System.Threading.Thread.Sleep(500);

            // OpenExisting succeeds only while some process still has the named mutex open, so
            // success leaves the flag true. The handle is closed immediately, and the exception
            // thrown for a missing mutex sets the flag false.
            try
            {
                System.Threading.Mutex mutex = System.Threading.Mutex.OpenExisting("EconExact_C1");
                mutex.Close();
            }
            catch (Exception)
            {
                flag = false;
            }

            try
            {
                System.Threading.Mutex mutex = System.Threading.Mutex.OpenExisting("EconExact_S1");
                mutex.Close();
            }
            catch (Exception)
            {
                flag2 = false;
            }

            // If either mutex still exists the user is told to exit the program; after the message
            // the sequence continues.
            if (flag == true || flag2 == true)
            {
                ProcessStop();

                string runtimeMessage = "";
                if (this.selectedLanguage == "en")
                {
                    runtimeMessage = "You must exit the application EconExact before the installation can proceed.";
                }
                else if (this.selectedLanguage == "no")
                {
                    runtimeMessage = "Du må avslutte EconExact før installasjonen kan fortsette.";
                }
                else if (this.selectedLanguage == "de")
                {
                    runtimeMessage = "Du skal afslutte EconExact, før installationen kan fortsætte.";
                }
                else if (this.selectedLanguage == "fi")
                {
                    runtimeMessage = "Sinun on suljettava EconExact ennen asennuksen jatkamista.";
                }
                else
                {
                    runtimeMessage = "EconExact måste avslutas innan installationen kan fortsätta.";
                }
                MessageBox.Show(runtimeMessage, "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            this.buttonPatch.Enabled = true;

            this.textBox.Text += "\r\n" + ":::" + this.installDirectory;

            // The installed version comes from the text of BIN\VERSION, falling back to the
            // FileVersion of EE.exe when the file cannot be read or is empty.
            string ekonomiVersjon = "";
            try
            {
                ekonomiVersjon = System.IO.File.ReadAllText(this.installDirectory + @"BIN\VERSION");
            }
            catch (Exception)
            {
            }

            if (ekonomiVersjon == "")
            {
                try
                {
                    ekonomiVersjon = System.Diagnostics.FileVersionInfo.GetVersionInfo(this.installDirectory + @"EE.exe").FileVersion;
                }
                catch (Exception)
                {
                }
            }

            // The patch version is read the same way from InstallSources next to this executable;
            // errFilVersjon keeps the message of the last failed read for the warning below.
            string patchVersjon = "";
            string errFilVersjon = "";

            try
            {
                patchVersjon = System.IO.File.ReadAllText(this.currentDirectory + @"InstallSources\BIN\VERSION");
            }
            catch (Exception ex)
            {
                errFilVersjon = ex.Message;
            }

            if (patchVersjon == "")
            {
                try
                {
                    patchVersjon = System.Diagnostics.FileVersionInfo.GetVersionInfo(this.currentDirectory + @"InstallSources\root\EE.exe").FileVersion;
                }
                catch (Exception ex)
                {
                    errFilVersjon = ex.Message;
                }
            }

            // With no patch version the user is warned and the form is asked to close.
            if (patchVersjon == "")
            {
                MessageBox.Show("The version of the patch cannot be confirmed:\r\n\r\n" + errFilVersjon, "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.Close();
            }

            this.textBox.Text += "\r\n" + ":::" + ekonomiVersjon;
            this.textBox.Text += "\r\n" + ":::" + patchVersjon;

            // Versions are compared as four dot-separated integers; parsing happens only when both
            // strings have exactly four parts, so a version such as 5.2 or 5.2.0.1.3 is never
            // parsed.
            string[] ekonomiVersjonSplit = ekonomiVersjon.Split('.');
            string[] patchVersjonSplit = patchVersjon.Split('.');

            int[] ekonomiEnkelNummer = new int[ekonomiVersjonSplit.Length];
            int[] patchEnkelNummer = new int[patchVersjonSplit.Length];

            if (ekonomiVersjonSplit.Length == 4 && patchVersjonSplit.Length == 4)
            {
                try
                {
                    for (int i = 0; i < ekonomiVersjonSplit.Length; i++)
                    {
                        ekonomiEnkelNummer[i] = Convert.ToInt32(ekonomiVersjonSplit[i]);
                        patchEnkelNummer[i] = Convert.ToInt32(patchVersjonSplit[i]);
                    }
                }
                catch (Exception)
                {
                    // A part that is not a number leaves the versions uncompared.
                    ekonomiEnkelNummer = new int[0];
                }
            }

            if (ekonomiEnkelNummer.Length >= 4 && patchEnkelNummer.Length >= 4)
            {
                if (ekonomiEnkelNummer[0] > patchEnkelNummer[0] || (ekonomiEnkelNummer[0] == patchEnkelNummer[0] && ekonomiEnkelNummer[1] > patchEnkelNummer[1]) || (ekonomiEnkelNummer[0] == patchEnkelNummer[0] && ekonomiEnkelNummer[1] == patchEnkelNummer[1] && ekonomiEnkelNummer[2] > patchEnkelNummer[2]) || (ekonomiEnkelNummer[0] == patchEnkelNummer[0] && ekonomiEnkelNummer[1] == patchEnkelNummer[1] && ekonomiEnkelNummer[2] == patchEnkelNummer[2] && ekonomiEnkelNummer[3] > patchEnkelNummer[3]))
                {
                    if (this.selectedLanguage == "en")
                    {
                        this.labelInstall.Text = "Current version is newer than this patch";
                    }
                    else if (this.selectedLanguage == "no")
                    {
                        this.labelInstall.Text = "Nåværende versjon er nyere enn denne oppdateringen";
                    }
                    else if (this.selectedLanguage == "de")
                    {
                        this.labelInstall.Text = "Nuværende version er nyere end denne patch";
                    }
                    else if (this.selectedLanguage == "fi")
                    {
                        this.labelInstall.Text = "Nykyinen versio on uudempi kuin tämä korjaustiedosto";
                    }
                    else
                    {
                        this.labelInstall.Text = "Nuvarande version är nyare än den här patchen";
                    }

                    DisablePatching();
                }
                else if (ekonomiVersjon == patchVersjon)
                {
                    if (this.selectedLanguage == "en")
                    {
                        this.labelInstall.Text = "The installed version and the patch version are identical (" + patchVersjon + ")";
                    }
                    else if (this.selectedLanguage == "no")
                    {
                        this.labelInstall.Text = "Installerad versjon og patchens versjon er identiske (" + patchVersjon + ")";
                    }
                    else if (this.selectedLanguage == "de")
                    {
                        this.labelInstall.Text = "Installerad version og patchens version er identiske (" + patchVersjon + ")";
                    }
                    else if (this.selectedLanguage == "fi")
                    {
                        this.labelInstall.Text = "Asennuksen versio ja korjaustiedostot ovat samanlaisia (" + patchVersjon + ")";
                    }
                    else
                    {
                        this.labelInstall.Text = "Installerad version och patchens version är identiska (" + patchVersjon + ")";
                    }
                }
                else
                {

                    if (this.selectedLanguage == "en")
                    {
                        this.labelInstall.Text = "Current version (" + ekonomiVersjon + ") will be patched to the new version (" + patchVersjon + ")";
                    }
                    else if (this.selectedLanguage == "no")
                    {
                        this.labelInstall.Text = "Nåværende versjon (" + ekonomiVersjon + ") vil bli oppdatert til ny versjonen (" + patchVersjon + ")";
                    }
                    else if (this.selectedLanguage == "de")
                    {
                        this.labelInstall.Text = "Nuværende version (" + ekonomiVersjon + ") vil blive patched til ny version (" + patchVersjon + ")";
                    }
                    else if (this.selectedLanguage == "fi")
                    {
                        this.labelInstall.Text = "Nykyinen versio (" + ekonomiVersjon + ") päivitetään uuteen versioon (" + patchVersjon + ")";
                    }
                    else
                    {
                        this.labelInstall.Text = "Nuvarande version (" + ekonomiVersjon + ") kommer att patchas till den nya versionen (" + patchVersjon + ")";
                    }
                }
            }
            // Restores the cursor that was set before the taskkill calls.
            ProcessStop();
        }

        /// <summary>
        /// The only other place Patch is turned off is Load, so the button is usable between the
        /// end of the Activated sequence and its first click.
        /// </summary>
        private void DisablePatching()
        {
            this.buttonPatch.Enabled = false;
        }

        /// <summary>
        /// Joins error texts with CRLF and a ' - ' prefix: '' plus 'A' gives ' - A', and then
        /// adding 'B' gives ' - A\r\n - B'.
        /// </summary>
        private string AddErrorMessage(string message, string s)
        {
            if (message != "")
            {
                message = message + "\r\n";
            }
            message = message + " - " + s;

            return message;
        }

        /// <summary>
        /// Replays InstallInfo.xml from InstallSources. Under the root, each element named
        /// InstallInfo lists CreateDirectory and File steps; Target paths are relative to the
        /// install folder and Source paths to this executable's folder.
        /// </summary>
        private void buttonPatch_Click(object sender, EventArgs e)
        {
            string errMessage = "";

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            // A null XmlResolver stops the loader from fetching external entities or DTDs that the
            // file references.
            xmlDoc.XmlResolver = null;
            try
            {
                xmlDoc.Load(this.currentDirectory + @"InstallSources\InstallInfo.xml");
            }
            catch (Exception ex)
            {
                errMessage = AddErrorMessage(errMessage, ex.Message);
            }

            // A load failure skips every step and goes straight to the error report.
            if (errMessage == "")
            {
                foreach (System.Xml.XmlNode xmlNodeInstallInfo in xmlDoc.DocumentElement.ChildNodes)
                {
                    if (xmlNodeInstallInfo.Name == "InstallInfo")
                    {
                        ProcessStart();

                        // Each child node advances the bar by 110 divided by NumberOfNodes, so 11
                        // nodes give 10 and 3 give 36. A missing, non-numeric or non-positive
                        // count keeps 15, and ProgressBar.Increment caps the value at Maximum (100
                        // by default).
                        int stepAntal = 15;
                        try
                        {
                            int xnInstallInfo = Convert.ToInt32(xmlNodeInstallInfo.Attributes["NumberOfNodes"].Value);
                            if (xnInstallInfo > 0)
                            {
                                stepAntal = 110 / xnInstallInfo;
                            }
                        }
                        catch (Exception)
                        {
                        }

                        foreach (System.Xml.XmlNode xmlNodeChildNodes in xmlNodeInstallInfo.ChildNodes)
                        {
                            // Every child node, including ones that are neither step kind,
                            // advances the bar and pauses 30 ms.
                            progressBar.Increment(stepAntal);
                            System.Threading.Thread.Sleep(30);

                            // A missing Target attribute makes the indexer return null, so .Value
                            // throws and the message is recorded; the directory check then runs
                            // with an empty Target.
                            if (xmlNodeChildNodes.Name == "CreateDirectory")
                            {
                                string xnTarget = "";
                                try
                                {
                                    xnTarget = xmlNodeChildNodes.Attributes["Target"].Value;
                                }
                                catch (Exception ex)
                                {
                                    errMessage = AddErrorMessage(errMessage, ex.Message);
                                }

                                if (!System.IO.Directory.Exists(this.installDirectory + xnTarget))
                                {
                                    System.IO.Directory.CreateDirectory(this.installDirectory + xnTarget);
                                }
                            }

                            if (xmlNodeChildNodes.Name == "File")
                            {
                                string xnSource = "";
                                string xnTarget = "";
                                string xnOverWrite = "";

                                try
                                {
                                    xnSource = xmlNodeChildNodes.Attributes["Source"].Value;
                                }
                                catch (Exception ex)
                                {
                                    errMessage = AddErrorMessage(errMessage, ex.Message);
                                }
                                try
                                {
                                    xnTarget = xmlNodeChildNodes.Attributes["Target"].Value;
                                }
                                catch (Exception ex)
                                {
                                    errMessage = AddErrorMessage(errMessage, ex.Message);
                                }
                                try
                                {
                                    xnOverWrite = xmlNodeChildNodes.Attributes["OverWrite"].Value;
                                }
                                catch (Exception)
                                {
                                }

                                if (xnSource != "" && xnTarget != "")
                                {
                                    // Overwriting is the default; only an OverWrite value of
                                    // 'false', in any letter case, turns it off.
                                    bool ourWrite = true;

                                    if (xnOverWrite.ToLower() == "false")
                                    {
                                        ourWrite = false;
                                    }

                                        // Without overwrite, an existing target is skipped.
                                        // Otherwise the parent folder is created as needed and the
                                        // file is copied, replacing the target only when overwrite
                                        // is on.
                                        if (!System.IO.File.Exists(this.installDirectory + xnTarget) || ourWrite == true)
                                        {
                                            string installDirectory = System.IO.Path.GetDirectoryName(this.installDirectory + xnTarget);
                                            if (!System.IO.Directory.Exists(installDirectory))
                                            {
                                                System.IO.Directory.CreateDirectory(installDirectory);
                                            }

                                            try
                                            {
                                                System.IO.File.Copy(this.currentDirectory + xnSource, this.installDirectory + xnTarget, ourWrite);
                                            }
                                            catch (Exception ex)
                                            {
                                                // Copy failures whose message mentions .rtf or .pdf
                                                // are left out of the error list; all others are
                                                // recorded, and the loop goes on with the next step.
                                                if (!ex.Message.Contains(".rtf") && !ex.Message.Contains(".pdf"))
                                                {
                                                    errMessage = AddErrorMessage(errMessage, ex.Message);
                                                }
                                            }
                                        }
                                }
                            }
                        }
                    }
                }
            }

            // Fills the bar whatever happened in the loop.
            this.progressBar.Increment(100);

            // Any recorded error switches the label to failure and shows, in one message box, the
            // label, the collected error lines and the restart advice.
            if (errMessage == "")
            {
                if (this.selectedLanguage == "en")
                {
                    this.labelInstall.Text = "Patching finished successfully";
                }
                else if (this.selectedLanguage == "no")
                {
                    this.labelInstall.Text = "Patching ble fullført";
                }
                else if (this.selectedLanguage == "de")
                {
                    this.labelInstall.Text = "Patching afsluttes med succes";
                }
                else if (this.selectedLanguage == "fi")
                {
                    this.labelInstall.Text = "Korjaus onnistui";
                }
                else
                {
                    this.labelInstall.Text = "Patchning slutfördes utan problem";
                }
            }
            else
            {
                if (this.selectedLanguage == "en")
                {
                    this.labelInstall.Text = "An error occurred during patching";
                }
                else if (this.selectedLanguage == "no")
                {
                    this.labelInstall.Text = "Det oppstod en feil under oppdateringen";
                }
                else if (this.selectedLanguage == "de")
                {
                    this.labelInstall.Text = "Der opstod en fejl under patching";
                }
                else if (this.selectedLanguage == "fi")
                {
                    this.labelInstall.Text = "Törmäyksen aikana tapahtui virhe";
                }
                else
                {
                    this.labelInstall.Text = "Ett fel uppstod vid patching";
                }

                string runtimeMessage = "";
                if (this.selectedLanguage == "en")
                {
                    runtimeMessage = "Restart the computer and run the patch again.";
                }
                else if (this.selectedLanguage == "no")
                {
                    runtimeMessage = "Start datamaskinen på nytt og kjør oppdateringen igjen.";
                }
                else if (this.selectedLanguage == "de")
                {
                    runtimeMessage = "Genstart computeren og kør patchen igen.";
                }
                else if (this.selectedLanguage == "fi")
                {
                    runtimeMessage = "Käynnistä tietokone uudelleen ja suorita korjaustiedosto uudelleen.";
                }
                else
                {
                    runtimeMessage = "Starta om datorn och kör patchen igen.";
                }

                ProcessStop();

                MessageBox.Show(this.labelInstall.Text + @":" + "\r\n\r\n" +
                    errMessage + "\r\n\r\n" +
                    runtimeMessage
                    , "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            // Patch is disabled after every run, successful or not, so it runs at most once per
            // session.
            DisablePatching();

            ProcessStop();
        }

        /// <summary>
        /// When BIN\START in the install folder contains START (case and surrounding whitespace
        /// ignored), EE.exe is launched before the form closes; a missing file or a failed launch
        /// still closes the form.
        /// </summary>
        private void buttonClose_Click(object sender, EventArgs e)
        {
            try
            {
                if (System.IO.File.ReadAllText(this.installDirectory + @"BIN\START").ToUpper().Trim() == "START")
                {
                    System.Diagnostics.Process.Start(this.installDirectory + @"EE.exe");
                }
            }
            catch (Exception)
            {
            }

            Close();
        }

        /// <summary>
        /// Switches only the cursor to the wait cursor, and ProcessStop restores the default;
        /// neither starts or stops any process.
        /// </summary>
        private void ProcessStart()
        {
            Cursor = Cursors.WaitCursor;
        }

        private void ProcessStop()
        {
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Releases the designer component container together with the form when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Lays out a fixed 510x247 window, with equal minimum and maximum size and no maximize or
        /// minimize box. It also wires the Load, Activated and two button Click handlers; the panel
        /// image and the icon come from the form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.textBox = new System.Windows.Forms.TextBox();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.labelInstall = new System.Windows.Forms.Label();
            this.buttonPatch = new System.Windows.Forms.Button();
            this.buttonClose = new System.Windows.Forms.Button();
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.panel1 = new System.Windows.Forms.Panel();
            this.SuspendLayout();
            // 
            // textBox
            // 
            this.textBox.Location = new System.Drawing.Point(14, 166);
            this.textBox.Multiline = true;
            this.textBox.Name = "textBox";
            this.textBox.Size = new System.Drawing.Size(223, 33);
            this.textBox.TabIndex = 0;
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(13, 138);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(470, 22);
            this.progressBar.Step = 100;
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 1;
            // 
            // labelInstall
            // 
            this.labelInstall.AutoSize = true;
            this.labelInstall.Location = new System.Drawing.Point(13, 111);
            this.labelInstall.Name = "labelInstall";
            this.labelInstall.Size = new System.Drawing.Size(22, 13);
            this.labelInstall.TabIndex = 2;
            this.labelInstall.Text = "-----";
            // 
            // buttonPatch
            // 
            this.buttonPatch.Location = new System.Drawing.Point(316, 175);
            this.buttonPatch.Name = "buttonPatch";
            this.buttonPatch.Size = new System.Drawing.Size(80, 22);
            this.buttonPatch.TabIndex = 3;
            this.buttonPatch.Text = "Patch";
            this.buttonPatch.UseVisualStyleBackColor = true;
            this.buttonPatch.Click += new System.EventHandler(this.buttonPatch_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.Location = new System.Drawing.Point(402, 175);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(80, 22);
            this.buttonClose.TabIndex = 4;
            this.buttonClose.Text = "Stäng";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // folderBrowserDialog
            // 
            this.folderBrowserDialog.RootFolder = System.Environment.SpecialFolder.MyComputer;
            this.folderBrowserDialog.ShowNewFolderButton = false;
            // 
            // panel1
            // 
            this.panel1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("panel1.BackgroundImage")));
            this.panel1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.panel1.Location = new System.Drawing.Point(-1, -1);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(500, 96);
            this.panel1.TabIndex = 5;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(494, 209);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.buttonPatch);
            this.Controls.Add(this.labelInstall);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.textBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(510, 247);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(510, 247);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "EconExact Patch";
            this.Activated += new System.EventHandler(this.Form1_Activated);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
