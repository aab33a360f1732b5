using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WebEcs
{
    /// <summary>
    /// Presses buttons in the agent's windows from worker threads: the open form whose Text is the
    /// window title, and the Button in it whose Text is the button text, clicked on the form's
    /// own thread.
    /// </summary>
    public class AutoDialog
    {
        const int WAIT_SECONDS = 5;

        private WebEcsBase main;
        private IeDriver ieDriver;

        public AutoDialog(WebEcsBase mainIn, IeDriver ieDriverIn)
        {
            main = mainIn;
            ieDriver = ieDriverIn;
        }

        /* Waits for the window and its button, then presses the button
         * 
         */
        public bool AutomateDialogButtonEx(string sWindowTitle, string sButtonText)
        {
            for (int i = 0; i < WAIT_SECONDS * 4; i++)
            {
                Form fWindow = FindWindow(sWindowTitle);
                if (fWindow != null && PressButton(fWindow, sButtonText))
                    return true;

                Thread.Sleep(250);
            }

            main.WriteCaptureFile("Window '" + sWindowTitle + "' with button '" + sButtonText + "' not found", 0);
            return false;
        }

        /* Finds the open form with the title; a form opened or closed meanwhile means try again
         * 
         */
        private Form FindWindow(string sWindowTitle)
        {
            try
            {
                foreach (Form fWindow in Application.OpenForms)
                {
                    if (!fWindow.IsDisposed && fWindow.Text == sWindowTitle)
                        return fWindow;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        private bool PressButton(Form fWindow, string sButtonText)
        {
            return OnWindowThread(fWindow, delegate
            {
                Button bButton = (Button)FindControl(fWindow, typeof(Button), sButtonText);
                if (bButton == null)
                    return false;

                main.WriteCaptureFile("Pressing button '" + sButtonText + "' in window '" + fWindow.Text + "'", 0);
                bButton.PerformClick();
                return true;
            });
        }

        private bool SetTextBox(Form fWindow, string sText)
        {
            return OnWindowThread(fWindow, delegate
            {
                TextBox tbBox = (TextBox)FindControl(fWindow, typeof(TextBox), null);
                if (tbBox == null)
                    return false;

                main.WriteCaptureFile("Setting '" + sText + "' in window '" + fWindow.Text + "'", 0);
                tbBox.Text = sText;
                return true;
            });
        }

        private bool OnWindowThread(Form fWindow, Func<bool> fAction)
        {
            try
            {
                return (bool)fWindow.Invoke(fAction);
            }
            catch (Exception)
            {
                // The window closed before the call reached it.
                return false;
            }
        }

        /* Finds a control of the type, at any depth, whose Text is sText (any Text when null)
         * 
         */
        private Control FindControl(Control cParent, Type tType, string sText)
        {
            foreach (Control cChild in cParent.Controls)
            {
                if (tType.IsInstanceOfType(cChild) && (sText == null || cChild.Text == sText))
                    return cChild;

                Control cFound = FindControl(cChild, tType, sText);
                if (cFound != null)
                    return cFound;
            }
            return null;
        }

        /// <summary>
        /// Answers the browser's "File Download" popup with Save, for the life of the agent. The
        /// browser control runs inside the agent, so the agent's own windows are watched.
        /// </summary>
        public class AutoIePopUp
        {
            private AutoDialog ad;
            private WebEcsBase main;

            public AutoIePopUp(WebEcsBase mainIn, IeDriver ieDriver, params string[] asProcessNames)
            {
                main = mainIn;
                ad = new AutoDialog(main, ieDriver);

                main.WriteCaptureFile("Answering popups of '" + String.Join("', '", asProcessNames) + "'", 0);

                Thread tPopUp = new Thread(new ThreadStart(AnswerPopUps));
                tPopUp.IsBackground = true;
                tPopUp.Start();
            }

            private void AnswerPopUps()
            {
                while (true)
                {
                    Form fWindow = ad.FindWindow(main.sFileDownloadTitle);
                    if (fWindow != null)
                        ad.PressButton(fWindow, "Save");

                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// Answers the browser's "Choose File to Upload" dialog with the file. Created before the
        /// click that opens the dialog.
        /// </summary>
        public class AutoFileUpload
        {
            private AutoDialog ad;
            private WebEcsBase main;
            private string sFile;
            private bool bFileChosen = false;
            private Thread tFileUpload;

            public AutoFileUpload(WebEcsBase mainIn, IeDriver ieDriver, string sFileIn)
            {
                main = mainIn;
                sFile = sFileIn;
                ad = new AutoDialog(main, ieDriver);

                tFileUpload = new Thread(new ThreadStart(ChooseFile));
                tFileUpload.IsBackground = true;
                tFileUpload.Start();
            }

            private void ChooseFile()
            {
                for (int i = 0; i < WAIT_SECONDS * 4 && !bFileChosen; i++)
                {
                    Form fWindow = ad.FindWindow(main.sFileUploadTitle);
                    if (fWindow != null && ad.SetTextBox(fWindow, sFile))
                        bFileChosen = ad.PressButton(fWindow, "Open");
                    if (!bFileChosen)
                        Thread.Sleep(250);
                }
            }

            public void WaitForFileUpload(int iSeconds)
            {
                tFileUpload.Join(iSeconds * 1000);

                if (bFileChosen)
                    main.WriteCaptureFile("File '" + sFile + "' chosen for upload", 0);
                else
                    main.WriteCaptureFile("File '" + sFile + "' was not chosen for upload", 0);
            }
        }

        /// <summary>
        /// Waits a few seconds for a downloaded file to appear.
        /// </summary>
        public class AutoFileDownload
        {
            public bool FileDownloaded = false;

            public AutoFileDownload(WebEcsBase main, string sDirectory, string sFile)
            {
                for (int i = 0; i < WAIT_SECONDS * 4 && !FileDownloaded; i++)
                {
                    FileDownloaded = File.Exists(sDirectory + sFile);
                    if (!FileDownloaded)
                        Thread.Sleep(250);
                }

                main.WriteCaptureFile("File '" + sDirectory + sFile + "' " +
                    (FileDownloaded ? "downloaded" : "not downloaded"), 0);
            }
        }
    }
}
