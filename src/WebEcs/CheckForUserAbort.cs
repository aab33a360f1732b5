using System;
using System.IO;
using System.Threading;

namespace WebEcs
{
    /// <summary>
    /// Watches for the abort request that the launcher writes when the user aborts, and then
    /// presses the viewer's Exit button, so the agent logs off and quits as usual.
    /// </summary>
    public class CheckForUserAbort
    {
        const string ABORT_FILE = "WebEcsAbort.txt";

        private WebEcsBase main;
        private IeDriver ieDriver;

        public CheckForUserAbort(WebEcsBase mainIn, IeDriver ieDriverIn)
        {
            main = mainIn;
            ieDriver = ieDriverIn;

            Thread tCheckForAbort = new Thread(new ThreadStart(CheckForAbort));
            tCheckForAbort.IsBackground = true;
            tCheckForAbort.Start();
        }

        /* Looks once a second for the abort request
         * 
         */
        private void CheckForAbort()
        {
            while (!File.Exists(ABORT_FILE))
            {
                Thread.Sleep(1000);
            }

            try
            {
                File.Delete(ABORT_FILE);

                main.WriteActivityFile("User aborted Web ECS");
                main.WriteCaptureFile("User aborted Web ECS", 0);
                main.WriteErrorFile("User aborted Web ECS", main.USER_ABORT_ERROR);

                AutoDialog ad = new AutoDialog(main, ieDriver);
                ad.AutomateDialogButtonEx("WebViewer", "Exit");
            }
            catch (Exception exc)
            {
                main.WriteExceptionError("Cannot process user abort", exc);
            }
        }
    }
}
