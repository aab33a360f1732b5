/*
 * Runs the real MedicaidNj.exe under mono in a fresh temporary folder against NjmmisPortal.exe on
 * a free loopback port, and gives the tests its output files and the portal's console log. The
 * constructor creates the portal folders and accounts, Startup and PortalFiles write the inputs,
 * and Run starts both processes and waits for the agent. Read and sPortalLog are meant to be used
 * after Run returns. The fluent methods return the same instance so a test can chain them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using Xunit;

// Every agent run writes the same registry values, and the script file test changes the working
// directory, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MedicaidNj.Tests
{
    /// <summary>
    /// One run of the real MedicaidNj.exe in a temporary agent folder, against the portal
    /// stand-in on a free port with data that the test writes.
    /// </summary>
    public class AgentRun
    {
        /// <summary>
        /// Folder of the test assembly, where Run and Mono look up both executables and the
        /// MedicaidNjScript.ccs template.
        /// </summary>
        static readonly string sBin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The GUID makes the root unique for each instance, so two runs never share agent or
        /// portal files.
        /// </summary>
        public readonly string sRoot = Path.Combine(Path.GetTempPath(), "medicaidnj-" + Guid.NewGuid().ToString("N"));
        public string sAgent => Path.Combine(sRoot, "agent");
        public string sPortal => Path.Combine(sRoot, "portal");
        /// <summary>
        /// The trailing "/" lets tests append a file name by concatenation, and it is part of the
        /// download directory the agent is expected to write to the registry.
        /// </summary>
        public string sUpload => Path.Combine(sAgent, "Upload") + "/";
        public string sDownload => Path.Combine(sAgent, "Download") + "/";
        /// <summary>
        /// Stays empty until Run has stopped the portal and copied its output.
        /// </summary>
        public string sPortalLog = "";

        public AgentRun(params string[] asAccounts)
        {
            // Only reports and remittances are created, so PortalFiles works with those folders
            // alone; each argument becomes one line of accounts.txt.
            Directory.CreateDirectory(Path.Combine(sPortal, "reports"));
            Directory.CreateDirectory(Path.Combine(sPortal, "remittances"));
            Directory.CreateDirectory(sAgent);
            File.WriteAllLines(Path.Combine(sPortal, "accounts.txt"), asAccounts);
        }

        /* The startup script from element name and value pairs
         * 
         */
        public AgentRun Startup(params string[] asElements)
        {
            StringBuilder sbScript = new StringBuilder("<?xml version=\"1.0\"?>\n<WebEcsStartup>\n");
            // Arguments are name, value pairs, so an odd count throws at asElements[i + 1]; values
            // are XML-escaped but names are written as given.
            for (int i = 0; i < asElements.Length; i += 2)
                sbScript.Append("<" + asElements[i] + ">" + SecurityElement.Escape(asElements[i + 1]) + "</" + asElements[i] + ">\n");
            File.WriteAllText(Path.Combine(sAgent, "WebEcsStartup.ccs"), sbScript + "</WebEcsStartup>\n");
            return this;
        }

        public AgentRun PortalFiles(string sFolder, params string[] asNames)
        {
            foreach (string sName in asNames)
                File.WriteAllText(Path.Combine(sPortal, sFolder, sName), "content of " + sName + "\n");
            return this;
        }

        public string Read(string sFile)
        {
            string sPath = Path.Combine(sAgent, sFile);
            // A missing file reads as "", so Contains asserts fail instead of throwing.
            return File.Exists(sPath) ? File.ReadAllText(sPath) : "";
        }

        /* Runs the agent to its end, or kills it after iSeconds
         * 
         */
        public AgentRun Run(Action aWhileRunning = null, int iSeconds = 90)
        {
            // Port 0 lets the system pick a free port; the listener is stopped so the portal can
            // bind that number.
            TcpListener tlFree = new TcpListener(IPAddress.Loopback, 0);
            tlFree.Start();
            string sPort = ((IPEndPoint)tlFree.LocalEndpoint).Port.ToString();
            tlFree.Stop();

            string sScript = File.ReadAllText(Path.Combine(sBin, "MedicaidNjScript.ccs")).Replace("@PORT@", sPort).Replace("@AGENT@", sAgent);
            // Where backslash is not a path separator, this names one file in the agent folder
            // after the whole Windows path, so the agent, started with the agent folder as its
            // working directory, finds it by that path.
            File.WriteAllText(Path.Combine(sAgent, "c:\\norrimex\\ecs\\MedicaidNj\\MedicaidNjScript.ccs"), sScript);

            StringBuilder sbPortalLog = new StringBuilder();
            Process pPortal = Mono("NjmmisPortal.exe", sPort + " \"" + sPortal + "\"", sRoot);
            pPortal.OutputDataReceived += (o, e) => { lock (sbPortalLog) sbPortalLog.AppendLine(e.Data); };
            pPortal.BeginOutputReadLine();
            // Waits at most 100 × 100 ms = 10 s for the portal's first output line as the sign it
            // is up, then goes on either way.
            for (int i = 0; i < 100 && sbPortalLog.Length == 0; i++)
                Thread.Sleep(100);

            Process pAgent = Mono("MedicaidNj.exe", "", sAgent);
            // Reading keeps the agent's redirected output drained; no handler is attached, so its
            // lines are dropped.
            pAgent.BeginOutputReadLine();
            // The callback runs on the test thread before the wait starts, so its time comes on
            // top of the timeout.
            aWhileRunning?.Invoke();
            // The default 90 s gives 90000 ms; a killed agent still lets Run return and the test
            // check what was written so far.
            if (!pAgent.WaitForExit(iSeconds * 1000))
                pAgent.Kill();

            pPortal.Kill();
            // WaitForExit without a timeout also waits for the asynchronous output to end, so the
            // copied log is complete.
            pPortal.WaitForExit();
            sPortalLog = sbPortalLog.ToString();
            return this;
        }

        static Process Mono(string sExe, string sArguments, string sFolder)
        {
            // UseShellExecute must be false for output redirection and for the environment
            // variable below.
            ProcessStartInfo psiStart = new ProcessStartInfo("mono", "\"" + Path.Combine(sBin, sExe) + "\" " + sArguments);
            psiStart.UseShellExecute = false;
            psiStart.WorkingDirectory = sFolder;
            psiStart.RedirectStandardOutput = true;
            psiStart.EnvironmentVariables["MONO_BROWSER_ENGINE"] = "webkit";
            return Process.Start(psiStart);
        }
    }
}
