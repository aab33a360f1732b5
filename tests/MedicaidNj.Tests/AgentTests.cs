/*
 * Checks each job of the agent end to end: every test writes accounts, startup values and portal
 * files, runs the agent once through AgentRun, and then asserts on the agent's activity, error,
 * status and capture files, the download and upload folders, the registry and the portal's log.
 * The Agent helper supplies a fixed date range and new password, and AssertDownloaded compares the
 * download folder with the files the portal offered.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using WebEcs;
using Xunit;

namespace MedicaidNj.Tests
{
    /// <summary>
    /// One test a job of the agent, each running MedicaidNj.exe against the portal stand-in.
    /// </summary>
    public class AgentTests
    {
        /// <summary>
        /// Account line as written to accounts.txt: user, password and a state; the tests also use
        /// the states disabled, change and expiring.
        /// </summary>
        const string ACCOUNT = "provider1,Secret#1,ok";
        const string HKCU = "HKEY_CURRENT_USER\\";
        const string ZONE_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains\\njmmis.com\\www";
        const string POPUP_KEY = "Software\\Microsoft\\Internet Explorer\\New Windows";

        static readonly WebEcsBase CODES = new WebEcsBase();

        /// <summary>
        /// The full account line goes to accounts.txt while its first two fields become Username
        /// and Password; asMore adds more name, value pairs after the fixed ones.
        /// </summary>
        static AgentRun Agent(string sAccount, string sMode, params string[] asMore)
        {
            string[] asAccount = sAccount.Split(',');
            return new AgentRun(sAccount).Startup(new[] { "Username", asAccount[0], "Password", asAccount[1], "NewPassword", "New#Pass1",
                "TransmitMode", sMode, "DownloadFrom", "12/01/2026", "DownloadThru", "12/10/2026" }.Concat(asMore).ToArray());
        }

        static string[] Names(string sFolder)
        {
            // Sorted so that folder contents compare as arrays in a fixed order.
            return Directory.GetFiles(sFolder).Select(Path.GetFileName).OrderBy(s => s).ToArray();
        }

        static void AssertDownloaded(AgentRun arRun, params string[] asNames)
        {
            // Demands exactly these names, so callers pass them in sorted order and any extra file
            // fails the test.
            Assert.Equal(asNames, Names(arRun.sDownload));
            foreach (string sName in asNames)
                Assert.Equal("content of " + sName + "\n", File.ReadAllText(arRun.sDownload + sName));
        }

        [Fact]
        public void StartupSetsBrowserSettingsFoldersAndZipDefaultForModeFour()
        {
            // The zone key and popup value are cleared first, so the asserts below show that this
            // run wrote them.
            Registry.CurrentUser.DeleteSubKeyTree(ZONE_KEY, false);
            using (RegistryKey rkPopup = Registry.CurrentUser.CreateSubKey(POPUP_KEY))
                rkPopup.DeleteValue("PopupMgr", false);
            AgentRun arRun = Agent(ACCOUNT, "4").PortalFiles("reports", "R20261203.zip", "R20261203.a97");
            Directory.CreateDirectory(arRun.sDownload);
            // A file already in the download folder; the exact-set check in AssertDownloaded shows
            // the agent removed it.
            File.WriteAllText(arRun.sDownload + "old.zip", "old");

            arRun.Run();

            Assert.Equal(arRun.sDownload, Registry.GetValue(HKCU + "Software\\Microsoft\\Internet Explorer\\Main", "Default Download Directory", null));
            Assert.Equal(2, Registry.GetValue(HKCU + ZONE_KEY, "http", null));
            Assert.Equal(2, Registry.GetValue(HKCU + ZONE_KEY, "https", null));
            Assert.Equal("no", Registry.GetValue(HKCU + POPUP_KEY, "PopupMgr", null));
            Assert.True(Directory.Exists(arRun.sUpload));
            // Both reports are dated 20261203, inside the range, yet only the zip is expected in
            // mode 4.
            AssertDownloaded(arRun, "R20261203.zip");
            XDocument xdCapture = XDocument.Parse(arRun.Read("WebEcsCapture.xml"));
            Assert.Equal("Medicaid NJ Web ECS Started", xdCapture.Root.Elements().First().Value);
        }

        [Fact]
        public void LogsInThroughTheTermsOfUseAndLogsOff()
        {
            // No portal files, so the run covers only login through the terms of use and logoff.
            AgentRun arRun = Agent(ACCOUNT, "2").Run();

            Assert.Contains("Login was successful", arRun.Read("WebEcsActivity.txt"));
            Assert.Contains("POST /login.aspx terms accepted", arRun.sPortalLog);
            Assert.Contains("login 'provider1' ok", arRun.sPortalLog);
            Assert.Contains("logoff provider1", arRun.sPortalLog);
        }

        [Fact]
        public void LoginErrorsAreWrittenAndTheAgentLogsOff()
        {
            foreach (var (sUser, sPassword, sError) in new[] {
                ("provider1", "wrong", "login name and/or password is invalid"),
                ("", "Secret#1", "username required and not set"),
                ("provider2", "Secret#2", "account is disabled") })
            {
                // Each case gets a fresh run with a disabled second account; no dates or new
                // password are given here.
                AgentRun arRun = new AgentRun(ACCOUNT, "provider2,Secret#2,disabled")
                    .Startup("Username", sUser, "Password", sPassword, "TransmitMode", "2").Run();

                // The error file holds the login error code followed by the message for that case.
                Assert.Contains(CODES.USER_LOGIN_ERROR + " Login was unsuccessful, " + sError, arRun.Read("WebEcsError.txt"));
                Assert.Contains("GET /logOff.aspx", arRun.sPortalLog);
            }
        }

        [Fact]
        public void RequestedPasswordChangeIsMadeAndTheJobGoesOn()
        {
            // The portal asks provider3 to change password, and the agent answers with the
            // NewPassword set by Agent.
            AgentRun arRun = Agent("provider3,Old#Pass1,change", "2").PortalFiles("reports", "R20261204.a97").Run();

            // The account line in accounts.txt is rewritten with the new password and state ok,
            // which shows the change reached the portal.
            Assert.Contains("provider3,New#Pass1,ok", File.ReadAllText(Path.Combine(arRun.sPortal, "accounts.txt")));
            Assert.Contains(CODES.WEB_ECS_PASSWORD_CHANGE + " New#Pass1", arRun.Read("WebEcsStatus.txt"));
            AssertDownloaded(arRun, "R20261204.a97");
        }

        [Fact]
        public void PasswordExpiryNoticeIsPassedAndTheJobGoesOn()
        {
            AgentRun arRun = Agent("provider4,Secret#4,expiring", "2").PortalFiles("reports", "R20261204.a97").Run();

            Assert.Contains("Password will expire", arRun.Read("WebEcsActivity.txt"));
            AssertDownloaded(arRun, "R20261204.a97");
        }

        [Fact]
        public void UploadSendsFiveClaimFilesAndLogsEachOnce()
        {
            AgentRun arRun = Agent(ACCOUNT, "1");
            Directory.CreateDirectory(arRun.sUpload);
            // Seven claim files, two more than the five the test expects to be sent.
            for (int i = 1; i <= 7; i++)
                File.WriteAllText(arRun.sUpload + "claim" + i + ".a97", "claim file " + i);

            arRun.Run();

            string sLanded = Path.Combine(arRun.sPortal, "uploads", "Professional");
            string[] asUploaded = Names(sLanded);
            Assert.Equal(5, asUploaded.Length);
            Assert.Equal(2, Names(arRun.sUpload).Length);
            // No name is both uploaded and left behind, so each sent file leaves the Upload
            // folder.
            Assert.Empty(asUploaded.Intersect(Names(arRun.sUpload)));
            string sActivity = arRun.Read("WebEcsActivity.txt");
            foreach (string sName in asUploaded)
            {
                // sName[5] is the digit after "claim", e.g. "claim3.a97"[5] is '3', which holds
                // because i stays below 10.
                Assert.Equal("claim file " + sName[5], File.ReadAllText(Path.Combine(sLanded, sName)));
                // Exactly one match, so a file logged twice fails the test.
                Assert.Single(Regex.Matches(sActivity, Regex.Escape("'" + arRun.sUpload + sName + "' was successfully uploaded")).Cast<Match>());
            }
        }

        [Fact]
        public void ReportsOfTheFileTypeInsideTheDateRangeAreDownloaded()
        {
            // With range 12/01 to 12/10, R20261201 and R20261210 are kept at both ends, R20261130
            // and R20261211 fall outside, and the zip is skipped by type.
            AgentRun arRun = Agent(ACCOUNT, "2").PortalFiles("reports",
                "R20261201.a97", "R20261210.a97", "R20261205.zip", "R20261130.a97", "R20261211.a97").Run();

            AssertDownloaded(arRun, "R20261201.a97", "R20261210.a97");
        }

        [Fact]
        public void RemittancesInsideTheDateRangeAreSavedThroughTheDownloadPopup()
        {
            // RA20261203 and RA20261209 lie inside the range, RA20261115 lies outside, and
            // CS277_20261205.txt is not expected though its date is inside.
            AgentRun arRun = Agent(ACCOUNT, "5").PortalFiles("remittances",
                "RA20261203.835", "RA20261209.835", "CS277_20261205.txt", "RA20261115.835").Run();

            AssertDownloaded(arRun, "RA20261203.835", "RA20261209.835");
        }

        [Fact]
        public void UserAbortLogsOffAndQuits()
        {
            AgentRun arRun = Agent(ACCOUNT, "2").PortalFiles("reports", "R20261202.a97", "R20261203.a97", "R20261204.a97", "R20261205.a97");

            arRun.Run(delegate
            {
                // Polls at most 300 × 100 ms = 30 s for the successful login, so the abort lands
                // while the job runs.
                for (int i = 0; i < 300 && !arRun.Read("WebEcsActivity.txt").Contains("Login was successful"); i++)
                    Thread.Sleep(100);
                // An empty file; its presence alone is what the agent is expected to react to.
                File.WriteAllText(Path.Combine(arRun.sAgent, "WebEcsAbort.txt"), "");
            });

            Assert.Contains(CODES.USER_ABORT_ERROR + " User aborted", arRun.Read("WebEcsError.txt"));
            Assert.Contains("logoff provider1", arRun.sPortalLog);
            Assert.Contains("Medicaid NJ Web ECS Finished", arRun.Read("WebEcsActivity.txt"));
            // Fewer than all four reports shows the abort stopped the downloads early.
            Assert.True(Names(arRun.sDownload).Length < 4);
        }
    }
}
