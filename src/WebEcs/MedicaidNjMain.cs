/*
 * Starts the program and runs a single upload/download session in the MedicaidNjMain constructor.
 * Main turns on visual styles and builds the object. The constructor logs the start, loads the
 * startup script and gives alFileTypes a default. It then loads WebScript settings, makes sure
 * their folders exist, and prepares the registry and popup handling. Finally it creates the
 * WebDriver and runs the WebViewer form. The constructor blocks in Application.Run and only calls
 * QuitWebAgent after the viewer closes.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace WebEcs
{
    public class MedicaidNjMain : WebEcsBase
    {
        public int iViewerFilesUploaded = 0;
        public int iViewerFilesDownloaded = 0;

        public IeDriver ieDriver;
        public WebDriver webDriver;
        public WebViewer webViewer;

        public WebScript webScript;
        public AutoDialog.AutoIePopUp autoIePopUp;
        public CheckForUserAbort checkUserAbort;

        /// <summary>
        /// The constructor does all the work, so Main returns only after QuitWebAgent.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            new MedicaidNjMain();
        }
        
        public Hashtable htViewerFileList = new Hashtable();
        public ArrayList alViewerFileList = new ArrayList();
        public string sViewerFileName = "";
        public string sViewerFileLink = "";

        public MedicaidNjMain()
        {
            WriteActivityFile("Medicaid NJ Web ECS Started");
            WriteCaptureFile("Medicaid NJ Web ECS Started", 1);
            LoadStartupScript();

            // A default applies only when LoadStartupScript left the list empty. Transmit mode "4"
            // picks .zip and any other mode picks .a97.
            if (alFileTypes.Count == 0)
            {
                if (sTransmitMode.Equals("4"))
                    alFileTypes.Add(".zip");
                else
                    alFileTypes.Add(".a97");
            }     

            WriteCaptureFile("Initializing Web Script", 0);
            webScript = new WebScript();
            webScript.InitializeWebScript();
            if (!Directory.Exists(webScript.sUploadDirectory))
                Directory.CreateDirectory(webScript.sUploadDirectory);
            if (!Directory.Exists(webScript.sDownloadDirectory))
                Directory.CreateDirectory(webScript.sDownloadDirectory);

            InitializeOsSpecifics();
            // Runs after the download directory exists and is final, and before the viewer starts.
            SetDownloadDirectoryInRegistry(webScript.sDownloadDirectory);
            SetWebsiteAsTrustedSiteInRegistry(webScript.sHost, webScript.sDomain);
            DisableIePopupBlocker();

            // Both helpers get this instance as their first argument, and neither result is stored
            // here.
            new AutoDialog.AutoIePopUp(this, null, "MedicaidNj.exe", "MedicaidNj.svchost.exe");
            new CheckForUserAbort(this, null);

            WriteCaptureFile("Initializing Web Driver", 0);
            webDriver = new WebDriver();
            // The driver is created and its capture log set before WebViewer is built, so it is
            // ready when the viewer's message loop starts.
            webDriver.InitializeCaptureLog(XmlCaptureWriter);
            
            webViewer = new WebViewer(this);
            // Application.Run blocks until the WebViewer form closes.
            Application.Run(webViewer);

            QuitWebAgent("Medicaid NJ");
        }
    }
}
