/*
 * Runs a Windows Forms installer that registers a web service in IIS by calling appcmd.exe, then
 * checks it over HTTP. Form1_Load reads the command line and a language file, fills in default
 * values and translates the form; the shared language field then picks the text of nearly every
 * later message. Each typed edit or folder choice runs ValidateForm, which enables the install
 * button only when ValidateInstall returns "OK". buttonOK_Click adds a site, adds an application
 * under it and starts the site. It then pings the service at this machine's first usable IPv4
 * address and appends the tested URL to a links file in the server directory.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;


namespace AllaTor
{
    public partial class Form1 : Form
    {
        #region Original variables

        /// <summary>
        /// Holds the full command line from Environment.GetCommandLineArgs, so index 0 is the
        /// executable path and index 1 is the first real argument. Form1_Load makes index 2 end in
        /// a backslash, and buttonOK_Click builds the site path and the log path from it.
        /// </summary>
        string[] args; 
        /// <summary>
        /// Lowercased language code read from language.txt. It stays null when the file is missing
        /// or malformed, and every language switch in this class then falls through to its final
        /// Swedish branch.
        /// </summary>
        string language;

        /// <summary>
        /// Caption for the information and error boxes shown during installation; it is set only in
        /// Form1_Load's language switch.
        /// </summary>
        string strStandard_Message;
        /// <summary>
        /// Replaces the Cancel button text after a successful test, when Cancel is the only button
        /// left to close the form.
        /// </summary>
        string strStandard_Close;

        #endregion

        #region Initialize the Form

        // Constructor
        public Form1()
        {
            // Creates the controls and wires their events. All data setup waits for the Load
            // event, so args and language are still null at this point.
            InitializeComponent();
        }

        /// <summary>
        /// Loads the form.
        /// 
        /// Arguments:
        /// 
        /// 0 = Exe file directory
        /// 1 = Key
        /// 2 = TeldeLio Server application directory
        /// 3 = Site (TeldeLio)
        /// 4 = Name (TeldeLioService)
        /// 5 = Id (2)
        /// 6 = Port (85)
        /// 7 = Folder
        /// 8 = Maximum number of server days
        ///
        /// </summary>

        private void Form1_Load(object sender, EventArgs e)
        {
            // Get any arguments
            args = System.Environment.GetCommandLineArgs();

            // Get the language
            try
            {
                // Derives the install root by cutting the executable's own sub-path. For example
                // "C:\App\EXE\ZalmeVan.exe" gives "C:\App", so the file read is
                // "C:\App\language.txt". Replace is case-sensitive, so a path spelled with
                // different casing is left whole.
                string strPath = args[0].Replace("\\EXE\\ZalmeVan.exe", "");
                // Adds the settings file name to the root derived above, giving for example
                // "C:\App\language.txt".
                strPath = strPath + "\\language.txt";
                // Expects key=value text: "language=EN " gives "en", taking the piece after the
                // first '=' up to any second one. Text with no '=' makes index 1 out of range.
                // That failure, and any read failure, is swallowed and leaves language null, so
                // the Swedish texts are used.
                language = System.IO.File.ReadAllText(strPath).Split('=')[1].Trim().ToLower();
            }
            catch (Exception) { }

            // Validate arguments
            if (args.Length < 3)
            {
                // Fewer than three entries means fewer than two real arguments, so args[2], the
                // server directory, is missing; the form closes before later code reads it.
                MessageBox.Show("Command line arguments are missing.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close();
                return;
            }
            else if (args.Length > 1)
            {
                // Compares the first real argument with a fixed launch key; a mismatch shows an
                // error box and calls Close.
                if (args[1] != "YOUR_LAUNCH_KEY")
                {
                    MessageBox.Show("Incorrect key!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Close();
                }
            }

            // Clean up the directory name
            args[2] = args[2].Replace("\"", "");
            // Guarantees a trailing backslash so that later concatenations such as args[2] +
            // "wwwroot" and args[2] + "Server\\..." form valid paths. For example "C:\TeldeLio"
            // becomes "C:\TeldeLio\". Quotes are stripped first so a quoted path does not end in
            // '"'. An argument made only of quotes becomes empty, and Substring then throws.
            if (args[2].Substring(args[2].Length - 1, 1) != "\\")
            {
                args[2] = args[2] + "\\";
            }

            // Set initial values for information fields
            textBoxSite.Text = "TeldeLio";
            textBoxName.Text = "TeldeLioService";
            // Default ID 2 and port 85 both lie inside the ranges ValidateInstall accepts, 2 to
            // 999999 and 1 to 65535.
            textBoxId.Text = "2";
            textBoxPort.Text = "85";
            // The default service folder sits under the server directory, for example
            // "C:\TeldeLio\WebService". ValidateInstall rejects it until that folder exists and
            // holds an .asmx file.
            textBoxFolder.Text = args[2] + "WebService";

            // Validation is called directly because no text box has focus while these defaults are
            // set, and textBox_TextChanged only validates for a focused box. language is already
            // read, so the status message comes out in the chosen language even though the labels
            // are only translated below.
            ValidateForm();

            // Show the form
            buttonOK.Focus();

            // Set the language
            if (language == "en")
            {
                // English
                strStandard_Message = "Message";
                strStandard_Close = "Close";

                // Each language branch overwrites the designer texts, which hold the Swedish
                // versions. labelId is never changed, so it reads "ID" in every language.
                textBoxMessage.Text = "This feature installs TeldeLio web service on this computer for access via mobile devices.";
                labelSite.Text = "Website";
                labelName.Text = "Name";
                labelPort.Text = "Port";
                labelFolder.Text = "Directory";
                buttonOK.Text = "Install";
                buttonCancel.Text = "Cancel";
                buttonFolder.Text = "Browse";

                this.Text = "Installation of Web Services";
            }
            else if (language == "no")
            {
                // Norwegian
                strStandard_Message = "Melding";
                strStandard_Close = "Lukk";

                textBoxMessage.Text = "Denne funksjonen installerer TeldeLio web service på denne datamaskinen for tilgang via mobile enheter.";
                labelSite.Text = "Website";
                labelName.Text = "Navn";
                labelPort.Text = "Port";
                labelFolder.Text = "Mappe";
                buttonOK.Text = "Installer";
                buttonCancel.Text = "Avbryt";
                buttonFolder.Text = "Søk";

                this.Text = "Installasjon av webtjenester";
            }
            else if (language == "de")
            {
                // Danish
                strStandard_Message = "Meddelelse";
                strStandard_Close = "Lukk";

                textBoxMessage.Text = "Denne funktion installerer TeldeLio web service på denne computer for adgang via mobile enheder.";
                labelSite.Text = "Website";
                labelName.Text = "Navn";
                labelPort.Text = "Port";
                labelFolder.Text = "Mappe";
                buttonOK.Text = "Installer";
                buttonCancel.Text = "Afbryd";
                buttonFolder.Text = "Gennemse";

                this.Text = "Installation af webservice";
            }
            else if (language == "fi")
            {
                // Finnish
                strStandard_Message = "Viesti";
                strStandard_Close = "Kiinni";

                textBoxMessage.Text = "Tämä ominaisuus asentaa tässä tietokoneessa TeldeLio-verkkopalvelun päästäkseen mobiililaitteisiin.";
                labelSite.Text = "Verkkosivusto";
                labelName.Text = "Nimi";
                labelPort.Text = "Portti";
                labelFolder.Text = "Hakemisto";
                buttonOK.Text = "Asenna";
                buttonCancel.Text = "Peruuta";
                buttonFolder.Text = "Selaa";

                this.Text = "Web-palveluiden asennus";
            }
            else
            {
                // Swedish
                strStandard_Message = "Meddelande";
                // Also reached when language is null or holds any code not listed above.
                strStandard_Close = "Stäng";

                textBoxMessage.Text = "Denna funktion installerar TeldeLio webbservice på denna dator för åtkomst via mobila enheter.";
                labelSite.Text = "Webbplats";
                labelName.Text = "Namn";
                labelPort.Text = "Port";
                labelFolder.Text = "Katalog";
                buttonOK.Text = "Installera";
                buttonCancel.Text = "Avbryt";
                buttonFolder.Text = "Bläddra";

                this.Text = "Installation av Webbservice";
            }

        }

        /// <summary>
        /// Validates the web service to be installed
        /// </summary>
        /// <returns>Message Text</returns>
        string ValidateInstall()
        {
            // Validate site name
            if (textBoxSite.Text.Trim() == "")
            {
                // Checks run in a fixed order (site, name, ID, port, folder), and the first
                // failure returns its message, so the status line shows one problem at a time.
                // Site and name count as empty when they hold only whitespace.
                if (language == "en") { return "'Website' must have a value"; }
                else if (language == "no") { return "'Nettsted' må ha en verdi"; }
                else if (language == "de") { return "'Website' skal have en værdi"; }
                else if (language == "fi") { return "'Web-sivustolla' on oltava arvo"; }
                else { return "'Webbplats' måste ha ett värde"; }
            }

            // Validate service name
            if (textBoxName.Text.Trim() == "")
            {
                if (language == "en") { return "'Name' must have a value"; }
                else if (language == "no") { return "'Navn' må ha en verdi"; }
                else if (language == "de") { return "'Navn' skal have en værdi"; }
                else if (language == "fi") { return "'Nimi' on oltava arvo"; }
                else { return "'Namn' måste ha ett värde"; }
            }

            // Validate ID
            if (textBoxId.Text != "")
            {
                // The range message is prepared first because two failures share it: a number
                // outside the range and text that cannot be parsed.
                string strError = "";
                if (language == "en") { strError = "'ID' must be a value between 2 and 999999"; }
                else if (language == "no") { strError = "'ID' må være en verdi mellom 2 og 999999"; }
                else if (language == "de") { strError = "'ID' skal være en værdi mellem 2 og 999999"; }
                else if (language == "fi") { strError = "ID-arvon on oltava välillä 2 - 999999"; }
                else { strError = "'ID' måste vara ett värde mellan 2 och 999999"; }

                try
                {
                    // Convert.ToInt32 throws FormatException on text such as "2a" and
                    // OverflowException on values beyond the int range; both land in the catch and
                    // return the range message. For example, "1" parses but fails the lower bound
                    // of 2.
                    int nValue = Convert.ToInt32(textBoxId.Text);

                    if (nValue < 2 || nValue > 999999)
                    {
                        return strError;
                    }
                }
                catch (Exception)
                {
                    return strError;
                }

            }
            else
            {
                // Reached only for a box that is exactly empty. A box of spaces is not treated as
                // empty here; it goes through parsing and gets the range message instead.
                if (language == "en") { return "'ID' must have a value"; }
                else if (language == "no") { return "'ID' må ha en verdi"; }
                else if (language == "de") { return "'ID' skal have en værdi"; }
                else if (language == "fi") { return "'ID' on oltava arvo"; }
                else { return "'ID' måste ha ett värde"; }
            }

            // Validate port
            if (textBoxPort.Text != "")
            {
                string strError = "";
                // The Finnish variant below differs from the others in its upper bound; the check
                // itself uses 65535 for every language.
                if (language == "en") { strError = "'Port' must be a value between 1 and 65535"; }
                else if (language == "no") { strError = "'Port' må være en verdi mellom 1 og 65535"; }
                else if (language == "de") { strError = "'Port' skal være en værdi mellem 1 og 65535"; }
                else if (language == "fi") { strError = "'Portilla' on oltava arvo 1 - 655355"; }
                else { strError = "'Port' måste vara ett värde mellan 1 och 65535"; }

                try
                {
                    // Same parse-and-range pattern as the ID: "70000" parses but exceeds 65535,
                    // "-5" parses but is below 1, and "eighty" throws and gives the same message.
                    int nValue = Convert.ToInt32(textBoxPort.Text);

                    if (nValue < 1 || nValue > 65535)
                    {
                        return strError;
                    }
                }
                catch (Exception)
                {
                    return strError;
                }

            }
            else
            {
                if (language == "en") { return "'Port' must have a value"; }
                else if (language == "no") { return "'Port' må ha en verdi"; }
                else if (language == "de") { return "'Port' skal have en værdi"; }
                else if (language == "fi") { return "'Portilla' on oltava arvo"; }
                else { return "'Port' måste ha ett värde"; }
            }

            // Validate directory contents
            if (textBoxFolder.Text != "")
            {
                // Directory.Exists is false both for a missing folder and for a path that names a
                // file, and both give the "incorrect directory" message.
                if (!Directory.Exists(textBoxFolder.Text))
                {
                    if (language == "en") { return "The specified directory is incorrect"; }
                    else if (language == "no") { return "Den angitte mappen er feil"; }
                    else if (language == "de") { return "Den angivne mappe er forkert"; }
                    else if (language == "fi") { return "Määritetty hakemisto on väärä"; }
                    else { return "Angiven katalog är felaktig"; }
                }
                else
                {
                    // Only files directly inside the folder are listed, not subfolders. The loop
                    // returns on the first full path that contains ".asmx" anywhere, so a name
                    // like "Service.asmx.bak" also passes.
                    string[] fileList = Directory.GetFiles(textBoxFolder.Text);
                    foreach (string fileName in fileList)
                    {
                        if (fileName.Contains(".asmx"))
                        {
                            // "OK" is the marker ValidateForm compares against; none of the error
                            // texts equals it.
                            return "OK";
                        }
                    }

                    // An existing folder with no matching file, including an empty folder, ends
                    // here.
                    if (language == "en") { return "The specified directory contains no valid web service files"; }
                    else if (language == "no") { return "Den angitte katalogen inneholder ingen gyldige webservicefiler"; }
                    else if (language == "de") { return "Den angivne mappe indeholder ingen gyldige webservicefiler"; }
                    else if (language == "fi") { return "Määritetty hakemisto ei sisällä kelvollisia verkkopalvelutiedostoja"; }
                    else { return "Angiven katalog innehåller inga giltiga filer för webbservice"; }
                  }
            }
            else
            {
                // Reached for an exactly empty folder box; the folder text is not trimmed, so
                // spaces go to Directory.Exists instead.
                if (language == "en") { return "A directory must be entered"; }
                else if (language == "no") { return "En mappe må angis"; }
                else if (language == "de") { return "En mappe skal indtastes"; }
                else if (language == "fi") { return "Hakemisto on syötettävä"; }
                else { return "En katalog måste anges"; }
            }
        }
        #endregion

        #region Event Handlers

        /// <summary>
        /// If the user changes a value
        /// </summary>
        private void textBox_TextChanged(object sender, EventArgs e)
        {
            // The Focused test skips text set by code, such as the Form1_Load defaults, the browse
            // result and ValidateForm writing the status box, so validation here runs on user
            // typing. All senders wired to this handler in the designer are TextBoxes, which makes
            // the cast hold.
            if (((TextBox)sender).Focused)
            {
                // After a successful install buttonOK is hidden, which stops later edits from
                // replacing the final status text with validation messages.
                if (buttonOK.Visible)
                {
                    this.ValidateForm();
                }
            }
        }


        /// <summary>
        /// Wired to the Leave event of each input box in the designer; with an empty body, leaving
        /// a box does nothing.
        /// </summary>
        private void textBox_Leave(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Goes to select a directory
        /// </summary>
        private void buttonFolder_Click(object sender, EventArgs e)
        {
            // Sets the dialog prompt in the current language before each opening, because the same
            // dialog component is reused on every click.
            if (language == "en")
            {
                this.folderBrowserDialog.Description = "Select folder";
            }
            else if (language == "no")
            {
                this.folderBrowserDialog.Description = "Velg mappe";
            }
            else if (language == "de")
            {
                this.folderBrowserDialog.Description = "Vælg mappe";
            }
            else if (language == "fi")
            {
                this.folderBrowserDialog.Description = "Valitse kansio";
            }
            else
            {
                this.folderBrowserDialog.Description = "Välj katalog";
            }

            if (this.folderBrowserDialog.ShowDialog() == DialogResult.OK)
            {
                // A blank selected path leaves the folder box unchanged.
                if (!string.IsNullOrEmpty(this.folderBrowserDialog.SelectedPath))
                {
                    this.textBoxFolder.Text = this.folderBrowserDialog.SelectedPath;

                    // Validation is called directly because the folder box does not have focus
                    // when its text is set here, so textBox_TextChanged would skip it.
                    this.ValidateForm();
                }
            }

        }

        /// <summary>
        /// Validates the initial state of the form
        /// </summary>
        private void ValidateForm()
        {
            string strError = "";
            // ValidateInstall returns either "OK" or one translated error message.
            strError = this.ValidateInstall();
            if (strError == "OK")
            {
                this.buttonOK.Enabled = true;
                this.textBoxStatus.ForeColor = Color.ForestGreen;
                // Success always shows green text and enables buttonOK, whatever state the
                // previous validation left.
                if (language == "en")
                {
                    this.textBoxStatus.Text = "Ready to install!";
                }
                else if (language == "no")
                {
                    this.textBoxStatus.Text = "Klar til å installere!";
                }
                else if (language == "de")
                {
                    this.textBoxStatus.Text = "Klar til at installere!";
                }
                else if (language == "fi")
                {
                    this.textBoxStatus.Text = "Valmis asennettavaksi!";
                }
                else
                {
                    this.textBoxStatus.Text = "Redo att installeras!";
                }

            }
            else
            {
                // Disabling buttonOK is what blocks an install with invalid input; buttonOK_Click
                // does not revalidate. A period is added to the message, so "'Port' must have a
                // value" is shown as "'Port' must have a value.".
                this.buttonOK.Enabled = false;
                this.textBoxStatus.ForeColor = Color.Red;
                this.textBoxStatus.Text = strError + ".";
            }
        }

        /// <summary>
        /// Cancels the dialog
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Abort
            this.Close();
        }


        /// <summary>
        /// Installs a web service
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Start to process
            this.Cursor = Cursors.WaitCursor;

            // Counts appcmd steps whose output reported an error, plus the failed-input case. It
            // is read only before the start-site message, which is shown only when no earlier step
            // was counted.
            int nCounter = 0;

            // Install site
            try
            {
                string strResult = "";

                strResult = ExecuteCommand(Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\inetsrv\\appcmd.exe", "add site /name:\"" + SafeArgument(this.textBoxSite.Text.Trim()) + "\" /id:" + this.textBoxId.Text.Trim() + " /physicalPath:\"" + args[2] + "wwwroot" + "\" /bindings:http/*:" + this.textBoxPort.Text.Trim() + ": ");

                // appcmd output is judged only by a case-insensitive text search, not by exit
                // code. An error without "duplicate" is counted and the install still continues.
                if (strResult.ToLower().Contains("error"))
                {
                    nCounter = nCounter + 1;

                    // Only a reported duplicate leads to the question; the cursor is reset first
                    // so the dialog is not shown under a wait cursor.
                    if (strResult.ToLower().Contains("duplicate"))
                    {
                        this.Cursor = Cursors.Default;
                        // Something wrong with id, cancel installation
                        //Messages on language
                        string message = "";
                        string captionDialog = "";
                        if (language == "en")
                        {
                            message = "There is already a website with similar identity. Do you want to continue to install " + this.textBoxName.Text + "?";
                            captionDialog = "Continue installation?";
                        }
                        else if (language == "no")
                        {
                            message = "Det finnes allerede et nettsted med lignende identitet. Vil du fortsette å installere " + this.textBoxName.Text + "?";
                            captionDialog = "Fortsett installasjonen?";
                        }
                        else if (language == "de")
                        {
                            message = "Der er allerede et websted med lignende identitet. Vil du fortsætte med at installere " + this.textBoxName.Text + "?";
                            captionDialog = "Fortsæt installationen?";
                        }
                        else if (language == "fi")
                        {
                            message = "Jo olemassa olevan identiteetin omaavaa verkkosivustoa on jo olemassa. Haluatko edelleen asentaa " + this.textBoxName.Text + "?";
                            captionDialog = "Jatka asennusta?";
                        }
                        else
                        {
                            message = "Det finns redan en sida med liknande identitet. Vill du fortsätta att installera " + this.textBoxName.Text + "?";
                            captionDialog = "Fortsätt installationen?";
                        }

                        DialogResult resultDlg = MessageBox.Show(this, message, captionDialog, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        // No stops the install with the cursor already reset. Yes goes on to the
                        // application step with the same site name.
                        if (resultDlg == DialogResult.No) { return; }
                    }
                }

                this.Cursor = Cursors.WaitCursor;
                // Blocks the UI thread for 300 ms between appcmd calls. The wait cursor is set
                // again because the question branch above may have reset it.
                Thread.Sleep(300);

                // Install application
                strResult = ExecuteCommand(Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\inetsrv\\appcmd.exe", "add app /site.name:\"" + SafeArgument(this.textBoxSite.Text.Trim()) + "\" /path:\"" + "/" + SafeArgument(this.textBoxName.Text.Trim()) + "\" /physicalPath:\"" + SafeArgument(this.textBoxFolder.Text.Trim()) + "\"");

                // The application step just above runs, for example, add app /site.name:"TeldeLio"
                // /path:"/TeldeLioService" /physicalPath:"C:\TeldeLio\WebService", so the chosen
                // folder is mounted under the site at a path equal to the service name. A
                // duplicate ends the install; any other error is counted and the site is still
                // started.
                if (strResult.ToLower().Contains("error"))
                {
                    nCounter = nCounter + 1;

                    if (strResult.ToLower().Contains("duplicate"))
                    {
                        this.Cursor = Cursors.Default;
                        //Messages on language
                        string message = "";
                        if (language == "en")
                        {
                            message = "An application with the name '" + this.textBoxName.Text + "' already exists.";
                        }
                        else if (language == "no")
                        {
                            message = "En applikasjon med navnet '" + this.textBoxName.Text + "' eksisterer allerede.";
                        }
                        else if (language == "de")
                        {
                            message = "Et applikation med navnet '" + this.textBoxName.Text + "' eksisterer allerede.";
                        }
                        else if (language == "fi")
                        {
                            message = "Tietokoneohjelma, jonka nimi on '" + this.textBoxName.Text + "', on jo olemassa.";
                        }
                        else
                        {
                            message = "En applikation med namnet '" + this.textBoxName.Text + "' existerar redan.";
                        }
                        // Uses the translated caption from Form1_Load; the return leaves the form
                        // open so the user can change the name and press Install again.
                        MessageBox.Show(message, strStandard_Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                else if (strResult.ToLower().Contains("failed to process input"))
                {
                    // Runs only for output that mentions "failed to process input" without the
                    // word "error", and it always ends the install before the site is started.
                    nCounter = nCounter + 1;
                    this.Cursor = Cursors.Default;

                    //Messages on language
                    string message = "";
                    if (language == "en")
                    {
                        message = "An error occurred while adding the application. Please check or change the name and try again.";
                    }
                    else if (language == "no")
                    {
                        message = "Det oppsto en feil under tilkobling av applikasjonen. Vennligst sjekk eller endre navnet og prøv igjen.";
                    }
                    else if (language == "de")
                    {
                        message = "Der opstod en fejl under tilføjelsen af applikationen. Kontroller eller skift navn og prøv igen.";
                    }
                    else if (language == "fi")
                    {
                        message = "Sovelluksen lisäämisessä tapahtui virhe. Tarkista tai vaihda nimi ja yritä uudelleen.";
                    }
                    else
                    {
                        message = "Ett fel uppstod när applikationen skulle läggas till. Kontrollera eller ändra namnet och försök igen.";
                    }

                    MessageBox.Show(message, strStandard_Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                this.Cursor = Cursors.WaitCursor;
                Thread.Sleep(300);

                // Start web site 
                strResult = ExecuteCommand(Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\inetsrv\\appcmd.exe", "start site /site.name:\"" + SafeArgument(this.textBoxSite.Text.Trim()) + "\"");

                // The start step runs even after counted failures, but its error box appears only
                // when nCounter is still zero.
                if (strResult.ToLower().Contains("error"))
                {
                    if (nCounter == 0)
                    {
                        nCounter = nCounter + 1;
                        this.Cursor = Cursors.Default;
                        //Messages on language
                        string message = "";
                        if (language == "en")
                        {
                            message = "An error occurred while starting the web service. Try installing again and then restart the computer. If the error persists, the web service may need to be installed and tested manually.";
                        }
                        else if (language == "no")
                        {
                            message = "Det oppstod en feil mens du startet webtjenesten. Prøv å installere igjen og start datamaskinen på nytt. Hvis feilen vedvarer, kan det hende at webtjenesten må installeres og testes manuelt.";
                        }
                        else if (language == "de")
                        {
                            message = "Der opstod en fejl under start af webtjenesten. Prøv at installere igen og genstart derefter computeren. Hvis fejlen vedvarer, skal webservice muligvis installeres og testes manuelt.";
                        }
                        else if (language == "fi")
                        {
                            message = "Verkkopalvelun käynnistämisessä tapahtui virhe. Yritä asentaa uudelleen ja käynnistä tietokone uudelleen. Jos virhe ei poistu, verkkopalvelu on ehkä asennettava ja testattava manuaalisesti.";
                        }
                        else
                        {
                            message = "Ett fel uppstod vid start av webbservicen. Prova att installera igen och starta sedan om datorn. Om felet kvarstår kan webbservicen behöva installeras och testas manuellt.";
                        }

                        // After this box, execution still continues to the address lookup and ping
                        // test below.
                        MessageBox.Show(message, strStandard_Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

                this.Cursor = Cursors.WaitCursor;
                Thread.Sleep(300);

            }
            catch (Exception err)
            {
                this.Cursor = Cursors.Default;
                // Exceptions from the three steps, for example Process.Start failing when
                // appcmd.exe is absent, show their raw message under a fixed English caption and
                // end the install before any test.
                MessageBox.Show(err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Do the test
          string strAddress = GetInformationIpAddress();

            // GetInformationIpAddress returns "" when no host address passes its checks. In that
            // case no test or log write happens, and only the "no IP address" note is shown.
            if (strAddress != "")
            {
                // Create an address
                string strFullAddress = "http://" + strAddress + ":" + this.textBoxPort.Text.Trim() + "/" + this.textBoxName.Text.Trim() + "/EconService.asmx";

                // Test the connection
                AllaTor.WebReference.Service1 myService = new WebReference.Service1();
                myService.Url = strFullAddress;

                try
                {
                    myService.Timeout = 10000;
                    // The wait cursor is removed before the ping, so it is not shown during the
                    // wait up to the timeout.
                    this.Cursor = Cursors.Default;

                    // Only the exact reply "OK" counts as success. Any other reply gives the "test
                    // failed" box, and an exception such as a timeout or HTTP error goes to the
                    // catch with the same text.
                    if (myService.Ping("##13hYq") == "OK")
                    {
                        // Installation successful
                        this.labelSite.Visible = false;
                        this.labelName.Visible = false;
                        this.labelPort.Visible = false;
                        this.labelId.Visible = false;
                        this.labelFolder.Visible = false;

                        this.textBoxSite.Visible = false;
                        this.textBoxName.Visible = false;
                        this.textBoxPort.Visible = false;
                        this.textBoxId.Visible = false;
                        this.textBoxFolder.Visible = false;

                        this.buttonOK.Visible = false;
                        this.buttonFolder.Visible = false;
                        // With OK and Browse hidden, the relabelled Cancel button is the only way
                        // to close the form.
                        this.buttonCancel.Text = strStandard_Close;

                        // Moves the status box up over the hidden inputs and enlarges it to 515 by
                        // 110 so that the multi-line result and URL fit. ReadOnly lets the user
                        // select and copy the link without editing it.
                        this.textBoxStatus.Location = new Point(26, 114);
                        this.textBoxStatus.Size = new System.Drawing.Size(new Point(515, 110));
                        this.textBoxStatus.ForeColor = Color.DarkBlue;
                        this.textBoxStatus.ReadOnly = true;

                        // A loopback address means no other IPv4 address came first in the host
                        // list. The message therefore tells the user to use the machine's network
                        // address instead.
                        if (strAddress.Contains("127.0.0.1"))
                        {
                            if (language == "en")
                            {
                                this.textBoxStatus.Text = "Web service has been installed. Use the following address for local access:" + "\r\n\r\n" + strFullAddress + "\r\n\r\nThe IP address  " + strAddress + " must be replaced with the computer's IP address on the network for network access.";
                            }
                            else if (language == "no")
                            {
                                this.textBoxStatus.Text = "Webtjeneste er installert. Bruk følgende lokale tilgangsadresse:" + "\r\n\r\n" + strFullAddress + "\r\n\r\nFor nettverkstilgang må IP-adressen " + strAddress + " byttes ut med datamaskinens IP-adresse på nettverket.";
                            }
                            else if (language == "de")
                            {
                                this.textBoxStatus.Text = "Web service er blevet installeret. Brug følgende lokale adgangsadresse:" + "\r\n\r\n" + strFullAddress + "\r\n\r\nIP-adressen " + strAddress + " skal udskiftes med computerens IP-adresse på netværket.";
                            }
                            else if (language == "fi")
                            {
                                this.textBoxStatus.Text = "Web-palvelu on asennettu. Käytä seuraavia osoitteita paikalliseen käyttöön:" + "\r\n\r\n" + strFullAddress + "\r\n\r\nIP-osoite " + strAddress + " on korvattava tietokoneen IP-osoitteella verkossa."; ;
                            }
                            else
                            {
                                this.textBoxStatus.Text = "Webbservice har installerats. Använd följande adress för lokal åtkomst:" + "\r\n\r\n" + strFullAddress + "\r\n\r\nIP-adressen " + strAddress + " måste bytas ut mot datorns IP-adress på nätverket för åtkomst över nätverk."; ;
                            }
                        }
                        else
                        {
                            if (language == "en")
                            {
                                this.textBoxStatus.Text = "Web service has been installed. Copy and save the following link for access over the network:" + "\r\n\r\n" + strFullAddress;
                            }
                            else if (language == "no")
                            {
                                this.textBoxStatus.Text = "Webtjeneste er installert. Kopier og lagre den følgende lenken for tilgang over nettverket:" + "\r\n\r\n" + strFullAddress;
                            }
                            else if (language == "de")
                            {
                                this.textBoxStatus.Text = "Web service er blevet installeret. Kopier og gem det følgende link for adgang via netværket:" + "\r\n\r\n" + strFullAddress;
                            }
                            else if (language == "fi")
                            {
                                this.textBoxStatus.Text = "Web-palvelu on asennettu. Kopioi ja tallenna seuraava linkki päästäksesi verkkoon:" + "\r\n\r\n" + strFullAddress;
                            }
                            else
                            {
                              this.textBoxStatus.Text = "Webbservice har installerats. Kopiera och spara följande länk för åtkomst över nätverket:" + "\r\n\r\n" + strFullAddress;
                        }
                        }
                    }
                    else
                    {
                        // Test failed

                        //Messages on language
                        string message = "";
                        if (language == "en")
                        {
                            message = "The web service may have been installed but a test of this failed. Try installing again. If this message appears after several installation attempts, the web service must be installed and / or tested manually. Consult the manual for more information on manual installation and testing.";
                        }
                        else if (language == "no")
                        {
                            message = "Webtjenesten kan ha blitt installert, men en test av dette mislyktes. Prøv å installere på nytt. Hvis denne meldingen vises etter flere installasjonsforsøk, må webtjenesten installeres og / eller testes manuelt. Se håndboken for mer informasjon om manuell installering og test.";
                        }
                        else if (language == "de")
                        {
                            message = "Webservicen kan være installeret, men en test af dette mislykkedes. Prøv at installere igen. Hvis denne meddelelse vises efter flere installationsforsøg, skal webtjenesten installeres og / eller testes manuelt. Se manualen for mere information om manuel installation og  test.";
                        }
                        else if (language == "fi")
                        {
                            message = "Verkkopalvelu on ehkä asennettu, mutta sen testaus epäonnistui. Yritä asentaa uudelleen. Jos tämä ilmoitus ilmestyy useiden asennusharjoitusten jälkeen, verkkopalvelu on asennettava ja / tai testattava manuaalisesti. Katso ohjeet manuaalisesta asennuksesta ja testauksesta.";
                        }
                        else
                        {
                            message = "Webbservicen kan ha installerats men ett test av denna misslyckades. Prova att installera igen. Om detta meddelandet visas efter flera installationsförsök måste webbservicen installeras och/eller testas manuellt. Konsultera manualen för mer information om manuell installation och test av webbservicen.";
                        }

                        // Shown for a reply other than "OK"; the inputs stay hidden only on
                        // success, so the user can retry from the same form here.
                        MessageBox.Show(message, strStandard_Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }

                catch (Exception)
                {
                    //Messages on language
                    string message = "";
                    if (language == "en")
                    {
                        message = "The web service may have been installed but a test of this failed. Try installing again. If this message appears after several installation attempts, the web service must be installed and / or tested manually. Consult the manual for more information on manual installation and testing.";
                    }
                    else if (language == "no")
                    {
                        message = "Webtjenesten kan ha blitt installert, men en test av dette mislyktes. Prøv å installere på nytt. Hvis denne meldingen vises etter flere installasjonsforsøk, må webtjenesten installeres og / eller testes manuelt. Se håndboken for mer informasjon om manuell installering og test.";
                    }
                    else if (language == "de")
                    {
                        message = "Webservicen kan være installeret, men en test af dette mislykkedes. Prøv at installere igen. Hvis denne meddelelse vises efter flere installationsforsøg, skal webtjenesten installeres og / eller testes manuelt. Se manualen for mere information om manuel installation og  test.";
                    }
                    else if (language == "fi")
                    {
                        message = "Verkkopalvelu on ehkä asennettu, mutta sen testaus epäonnistui. Yritä asentaa uudelleen. Jos tämä ilmoitus ilmestyy useiden asennusharjoitusten jälkeen, verkkopalvelu on asennettava ja / tai testattava manuaalisesti. Katso ohjeet manuaalisesta asennuksesta ja testauksesta.";
                    }
                    else
                    {
                        message = "Webbservicen kan ha installerats men ett test av denna misslyckades. Prova att installera igen. Om detta meddelandet visas efter flera installationsförsök måste webbservicen installeras och/eller testas manuellt. Konsultera manualen för mer information om manuell installation och test av webbservicen.";
                    }
                    // Same text as the failed-reply box, so the user cannot tell a wrong reply
                    // from a thrown exception.
                    MessageBox.Show(message, strStandard_Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Runs whenever an address was found, whether the ping succeeded, failed or threw.
                // It appends one CRLF-terminated line with the tested URL to
                // Server\InstalledWebServiceLinks.txt under the server directory. FileMode.Append
                // creates the file if it is absent, and any I/O failure is swallowed silently.
                try
                {
                    // Arguments
                    // 0 = Exe file directory
                    // 1 = Key
                    // 2 = TeldeLio Server application directory
                    // 3 = Site (TeldeLio)
                    // 4 = Name (TeldeLioService)
                    // 5 = Id (2)
                    // 6 = Port (85)
                    // 7 = Folder
                    // 8 = Maximum number of server days

                    // Write a log and save the following information in a row:
                    // strFullAddress

                    Encoding enc = Encoding.GetEncoding(1252); // ANSI = 1252

                    // Open the file for modification
                    FileStream f = new FileStream(args[2] + "Server\\InstalledWebServiceLinks.txt", FileMode.Append, FileAccess.Write);
                    // Code page 1252 has no preamble, so each append adds only the text bytes and
                    // no byte order mark lands mid-file.
                    StreamWriter sw = new StreamWriter(f, enc);

                    // Create a posting and save it
                    sw.Write(strFullAddress);
                    sw.Write("\r\n");
                    // Closing the writer flushes the buffered line and closes the underlying
                    // FileStream as well.
                    sw.Close();

                    // Close file
                    f.Close();
                }
                catch (Exception) { }
            }
            else
            {
                // Installation not possible to check
                this.Cursor = Cursors.Default;

                //Messages on language
                string message = "";
                if (language == "en")
                {
                    message = "The web service may have been installed correctly but no IP address could be obtained for testing this.";
                }
                else if (language == "no")
                {
                    message = "Webtjenesten kan ha blitt installert riktig, men ingen IP-adresse kunne oppnås for å teste dette.";
                }
                else if (language == "de")
                {
                    message = "Webservicen er muligvis blevet installeret korrekt, men der kunne ikke opnås nogen IP-adresse for at teste dette.";
                }
                else if (language == "fi")
                {
                    message = "Verkkopalvelu on ehkä asennettu oikein, mutta tätä IP-osoitetta ei voitu testata.";
                }
                else
                {
                    message = "Webbservicen kan ha installerats korrekt men det gick inte att erhålla någon IP-adress för test av denna.";
                }

                // Information rather than error icon, because the appcmd steps may well have
                // succeeded; only the check could not run.
                MessageBox.Show(message, strStandard_Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Removes quotation marks so a value cannot break out of its quoted command argument
        /// </summary>
        string SafeArgument(string value)
        {
            // null becomes an empty string, and 'My "Site"' becomes 'My Site'. It is applied to
            // the site, name and folder values that appcmd receives inside double quotes; ID and
            // port do not pass through it.
            return (value ?? "").Replace("\"", "");
        }

        /// <summary>
        /// Executes a command with arguments - retrieves the result
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        string ExecuteCommand(string filePath, string arguments)
        {
            // Starts the program directly, without the shell and with no window, which is required
            // for redirecting standard output. Standard input is also redirected but never
            // written.
            Process process = new Process()
            {
                StartInfo =
                {
                    FileName = filePath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow  = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                }
            };

            process.Start();
            // Output is read only after the process has ended, so the caller waits on the UI
            // thread for the whole appcmd run.
            process.WaitForExit();

            // Returns all of standard output as one string, which buttonOK_Click searches for
            // markers such as "error", "duplicate" and "failed to process input". The using block
            // disposes the Process afterwards. Start failures are thrown to the caller.
            using (process) return process.StandardOutput.ReadToEnd();
        }

        /// <summary>
        /// Gets the IP address for this computer
        /// </summary>
        /// <returns>IPv4-address</returns>
        string GetInformationIpAddress()
        {
            // Resolves this machine's own host name and walks its addresses in the order returned;
            // the first one that passes the tests below is used.
            IPHostEntry heserver = Dns.GetHostEntry(Dns.GetHostName());

            // Get the corresponding IP address (IPv4)
            string IPv4 = "";
            // IPv6 text such as "fe80::1" contains no dots, gives a one-element split and is
            // skipped.
            for (int i = 0; i < heserver.AddressList.Length; i++)
            {
                IPv4 = heserver.AddressList[i].ToString();

                // Test if this is an IPv4 address
                if (IPv4.Split('.').Length == 4)
                {
                    // Test the IP address ...
                    string[] strAddress = IPv4.Split('.');
                    if (strAddress[0].Length < 4 && strAddress[1].Length < 4 && strAddress[2].Length < 4 && strAddress[3].Length < 4)
                    {
                        try
                        {
                            // Each part must also parse as Int16 and be below 1000. Parse failures
                            // are swallowed and the loop tries the next address.
                            if (Convert.ToInt16(strAddress[0]) < 1000 && Convert.ToInt16(strAddress[1]) < 1000 && Convert.ToInt16(strAddress[2]) < 1000 && Convert.ToInt16(strAddress[3]) < 1000)
                            {
                                return IPv4;
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            // No address passed, including the case of an empty list. The empty string tells
            // buttonOK_Click to skip the test and the log write.
            return "";
        }
        #endregion
    }
}
