/*
 * Tests the patcher form over temporary folders: Install makes an install folder with EE.exe,
 * EEsrv.exe and, optionally, BIN/VERSION and language.txt, and Patch makes a patch folder with
 * InstallSources/BIN/VERSION and an InstallInfo.xml wrapping the given entries. Activate runs
 * Form1_Load, then overrides the form's folder fields and runs Form1_Activated, which finds the
 * install, compares versions and sets the label and the Patch button. Patch and close tests then
 * call the button handlers and check copied files, label text, dialog counts and whether EE.exe
 * was started.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Tests.TestSupport;

namespace Tests
{
    public class PatcherTests
    {
        /// <summary>
        /// Uninstall key in the 64-bit view of HKEY_LOCAL_MACHINE; its InstallLocation value leads
        /// the form to the install when no folder is set.
        /// </summary>
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{71A1199E-E041-4832-904E-02D4E4E2C03E}";

        /// <summary>
        /// Both programs are written as empty files; a null version leaves BIN/VERSION out so the
        /// file version of EE.exe counts, and a null language leaves language.txt out.
        /// </summary>
        static string Install(string version, string language)
        {
            string install = NewFolder("install");
            Write(install, "EE.exe", "");
            Write(install, "EEsrv.exe", "");
            if (version != null) Write(install, @"BIN/VERSION", version);
            if (language != null) Write(install, "language.txt", language);
            return install;
        }

        static string Patch(string version, string installInfo)
        {
            string patch = NewFolder("patch");
            Write(patch, "InstallSources/BIN/VERSION", version);
            // The entries go into the XML as given, so callers pass ready-made CreateDirectory and
            // File elements with backslash paths.
            Write(patch, "InstallSources/InstallInfo.xml", "<?xml version=\"1.0\"?><Root><InstallInfo NumberOfNodes=\"4\">" + installInfo + "</InstallInfo></Root>");
            return patch;
        }

        /// <summary>Loads and activates the form as the program does, run from the patch folder.</summary>
        static EkonomiPatch.Form1 Activate(string install, string patch)
        {
            EkonomiPatch.Form1 form = new EkonomiPatch.Form1();
            Handler(form, "Form1_Load");
            // Folder fields hold a trailing backslash, as the install folder found by the form
            // does in the first test.
            Set(form, "currentDirectory", patch + @"\");
            // Left unset when null so Form1_Activated has to find the install through the registry
            // or the folder dialog.
            if (install != null) Set(form, "installDirectory", install);
            Handler(form, "Form1_Activated");
            return form;
        }

        static string Label(EkonomiPatch.Form1 form)
        {
            return Get<Label>(form, "labelInstall").Text;
        }

        static bool PatchEnabled(EkonomiPatch.Form1 form)
        {
            return Get<Button>(form, "buttonPatch").Enabled;
        }

        [Fact]
        public void ActivationFindsTheInstallInTheRegistryAndShowsTheUpgrade()
        {
            string install = Install("1.0.0.0", "language=en");
            // InstallLocation is stored without a trailing backslash; the form adds one, as the
            // assertion below expects.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(UninstallKey))
            {
                key.SetValue("InstallLocation", install);
            }

            try
            {
                EkonomiPatch.Form1 form = Activate(null, Patch("1.0.0.1", ""));

                Assert.Equal(install + @"\", Get<string>(form, "installDirectory"));
                Assert.Equal("Current version (1.0.0.0) will be patched to the new version (1.0.0.1)", Label(form));
                Assert.True(PatchEnabled(form));
            }
            finally
            {
                // Removed in finally so a failing assertion does not leave the key for other tests
                // to find.
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).DeleteSubKeyTree(UninstallKey);
            }
        }

        [Theory]
        [InlineData(true, "Current version (1.0.0.0) will be patched to the new version (1.0.0.1)")]
        [InlineData(false, "Den nuvarande installationsmappen för EconExact måste väljas.")]
        public void ActivationAsksForAFolderThatHoldsBothPrograms(bool withServer, string shown)
        {
            string install = Install("1.0.0.0", "language=en");
            // Without EEsrv.exe the chosen folder lacks the server program and is refused.
            if (!withServer) File.Delete(Path.Combine(install, "EEsrv.exe"));
            // Built by hand rather than through Activate, since installDirectory must stay unset
            // and SelectedPath must be set before Form1_Activated.
            EkonomiPatch.Form1 form = new EkonomiPatch.Form1();
            Handler(form, "Form1_Load");
            Set(form, "currentDirectory", Patch("1.0.0.1", "") + @"\");
            Get<FolderBrowserDialog>(form, "folderBrowserDialog").SelectedPath = install;

            List<string> dialogs = CloseDialogs(() => Handler(form, "Form1_Activated"));

            // A refused folder raises one dialog more, and dialogs[1] holds the refusal message.
            Assert.Equal(withServer ? 1 : 2, dialogs.Count);
            Assert.Equal(shown, withServer ? Label(form) : dialogs[1]);
            Assert.Equal(withServer ? install + @"\" : null, Get<string>(form, "installDirectory"));
            // Refused, it stops there: Patch stays disabled.
            Assert.Equal(withServer, PatchEnabled(form));
        }

        [Theory]
        [InlineData("2.0.0.0", "1.9.9.9", "Current version is newer than this patch", false)]
        [InlineData("1.10.0.0", "1.9.0.0", "Current version is newer than this patch", false)]
        [InlineData(null, "1.0.0.0", "The installed version and the patch version are identical (1.0.0.0)", true)]
        public void ActivationComparesVersionsPartByPart(string installed, string patchVersion, string label, bool enabled)
        {
            string install = Install(installed, "language=en");
            if (installed == null)
            {
                // No BIN\VERSION: the file version of EE.exe counts (this assembly's is 1.0.0.0).
                File.Copy(typeof(EkonomiPatch.Form1).Assembly.Location, Path.Combine(install, "EE.exe"), true);
            }

            EkonomiPatch.Form1 form = Activate(install, Patch(patchVersion, ""));

            Assert.Equal(label, Label(form));
            Assert.Equal(enabled, PatchEnabled(form));
        }

        /// <summary>
        /// The language comes from the install folder; the spaces and upper-case code are accepted,
        /// and no file gives Swedish.
        /// </summary>
        [Theory]
        [InlineData("Language = NO", "Lukk", "Nåværende versjon (1.0.0.0) vil bli oppdatert til ny versjonen (1.0.0.1)")]
        [InlineData(null, "Stäng", "Nuvarande version (1.0.0.0) kommer att patchas till den nya versionen (1.0.0.1)")]
        public void ActivationTakesTheLanguageFromTheInstallFolder(string languageFile, string close, string label)
        {
            EkonomiPatch.Form1 form = Activate(Install("1.0.0.0", languageFile), Patch("1.0.0.1", ""));

            Assert.Equal(close, Get<Button>(form, "buttonClose").Text);
            Assert.Equal(label, Label(form));
        }

        [Fact]
        public void PatchCreatesFoldersAndCopiesTheListedFiles()
        {
            string install = Install("1.0.0.0", "language=en");
            // One folder to create and two files to copy; sources are relative to the patch folder
            // and targets to the install folder, the Docs folder included.
            string patch = Patch("1.0.0.1",
                "<CreateDirectory Target=\"Reports\" />" +
                "<File Source=\"InstallSources\\BIN\\VERSION\" Target=\"BIN\\VERSION\" />" +
                "<File Source=\"InstallSources\\root\\Help.txt\" Target=\"Docs\\Help.txt\" />");
            Write(patch, "InstallSources/root/Help.txt", "help");
            EkonomiPatch.Form1 form = Activate(install, patch);

            Handler(form, "buttonPatch_Click");

            Assert.Equal("Patching finished successfully", Label(form));
            Assert.True(Directory.Exists(Path.Combine(install, "Reports")));
            Assert.Equal("1.0.0.1", File.ReadAllText(Path.Combine(install, "BIN/VERSION")));
            Assert.Equal("help", File.ReadAllText(Path.Combine(install, "Docs/Help.txt")));
            ProgressBar progress = Get<ProgressBar>(form, "progressBar");
            // A finished patch fills the progress bar and disables Patch so it cannot run twice.
            Assert.Equal(progress.Maximum, progress.Value);
            Assert.False(PatchEnabled(form));
        }

        [Fact]
        public void PatchKeepsAnExistingTargetOnlyWhenOverWriteIsFalse()
        {
            string install = Install("1.0.0.0", "language=en");
            Write(install, "kept.txt", "old");
            Write(install, "replaced.txt", "old");
            // Of the two values only False keeps the existing file; no is not taken as false, so
            // replaced.txt is overwritten.
            string patch = Patch("1.0.0.1",
                "<File Source=\"InstallSources\\new.txt\" Target=\"kept.txt\" OverWrite=\"False\" />" +
                "<File Source=\"InstallSources\\new.txt\" Target=\"replaced.txt\" OverWrite=\"no\" />");
            Write(patch, "InstallSources/new.txt", "new");
            EkonomiPatch.Form1 form = Activate(install, patch);

            Handler(form, "buttonPatch_Click");

            Assert.Equal("old", File.ReadAllText(Path.Combine(install, "kept.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "replaced.txt")));
            Assert.Equal("Patching finished successfully", Label(form));
        }

        /// <summary>
        /// The source file is never written, so the copy fails: a missing .pdf is passed over
        /// silently, a missing .txt raises one dialog and the error label.
        /// </summary>
        [Theory]
        [InlineData("Manual.pdf", "Patching finished successfully", 0)]
        [InlineData("Manual.txt", "An error occurred during patching", 1)]
        public void PatchReportsAFailedCopyExceptForRtfAndPdf(string missingSource, string label, int dialogs)
        {
            string install = Install("1.0.0.0", "language=en");
            EkonomiPatch.Form1 form = Activate(install, Patch("1.0.0.1", "<File Source=\"InstallSources\\" + missingSource + "\" Target=\"" + missingSource + "\" />"));

            Assert.Equal(dialogs, CloseDialogs(() => Handler(form, "buttonPatch_Click")).Count);

            Assert.Equal(label, Label(form));
            Assert.False(PatchEnabled(form));
        }

        /// <summary>
        /// BIN/START holding start with surrounding spaces and a line break counts as set; NOSTART
        /// does not.
        /// </summary>
        [Theory]
        [InlineData(" start\r\n", true)]
        [InlineData("NOSTART", false)]
        public void CloseStartsTheProgramOnlyWhenStartIsSet(string start, bool started)
        {
            string install = Install("1.0.0.0", "language=en");
            string marker = Path.Combine(install, "started");
            // EE.exe is a shell script that creates the marker file, so the test can see whether
            // Close ran it.
            Write(install, "EE.exe", "#!/bin/sh\ntouch '" + marker + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(install, "EE.exe")).WaitForExit();
            Write(install, "BIN/START", start);
            EkonomiPatch.Form1 form = new EkonomiPatch.Form1();
            Set(form, "installDirectory", install + @"\");
            form.Show();

            Handler(form, "buttonClose_Click");

            // The program starts on its own, so this polls for the marker for up to 20 × 100 ms,
            // two seconds, before deciding.
            for (int wait = 0; wait < 20 && !File.Exists(marker); wait++) Thread.Sleep(100);
            Assert.Equal(started, File.Exists(marker));
            Assert.True(form.IsDisposed);
        }
    }
}
