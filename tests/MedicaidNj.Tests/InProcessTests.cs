/*
 * Calls WebEcsBase and WebScript directly in the test process to check date ranges, transmit modes
 * and script overrides without running the agent.
 */
using System;
using System.Collections;
using System.IO;
using WebEcs;
using Xunit;

namespace MedicaidNj.Tests
{
    public class InProcessTests
    {
        [Fact]
        public void DateRangeRunsFromThroughThruOrTheDaysBeforeToday()
        {
            ArrayList alDates = new ArrayList();
            // From 12/30/2026 through 01/02/2027 gives four yyyyMMdd dates across the year end,
            // both ends included.
            new WebEcsBase().GenerateDownloadDateRange("12/30/2026", "01/02/2027", alDates, 3);
            Assert.Equal(new[] { "20261230", "20261231", "20270101", "20270102" }, alDates.ToArray());

            alDates.Clear();
            // With both dates empty, the range runs from 3 days before today through today, so the
            // last argument counts days back.
            new WebEcsBase().GenerateDownloadDateRange("", "", alDates, 3);
            // Each date is parsed back and taken from today, giving offsets -3, -2, -1 and 0.
            Assert.Equal(new[] { -3, -2, -1, 0 }, Array.ConvertAll(alDates.ToArray(),
                o => (int)(DateTime.ParseExact((string)o, "yyyyMMdd", null) - DateTime.Today).TotalDays));
        }

        [Fact]
        public void TransmitModeSelectsUploadDownloadAndRemittance()
        {
            WebEcsBase webEcs = new WebEcsBase();
            // Modes 1 to 6 map to upload, download and remittance as in asJobs; 0 and an empty
            // mode select no job.
            string[] asModes = { "1", "2", "3", "4", "5", "6", "0", "" };
            string[] asJobs = { "U", "D", "UD", "D", "R", "UR", "", "" };
            for (int i = 0; i < asModes.Length; i++)
            {
                Assert.Equal(asJobs[i], (webEcs.CheckIfDoingUpload(asModes[i]) ? "U" : "") +
                    (webEcs.CheckIfDoingDownload(asModes[i]) ? "D" : "") + (webEcs.CheckIfDoingRemittance(asModes[i]) ? "R" : ""));
            }
        }

        [Fact]
        public void ScriptFileOverridesTheElementsItNamesOnly()
        {
            string sOld = Environment.CurrentDirectory;
            string sFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sFolder);
            // Where backslash is not a path separator, this is one file in sFolder named after the
            // whole Windows path, found by WebScript relative to the working directory.
            File.WriteAllText(Path.Combine(sFolder, "c:\\norrimex\\ecs\\MedicaidNj\\MedicaidNjScript.ccs"),
                "<?xml version=\"1.0\"?>\n<Script><Pages><Continue>Proceed</Continue><UploadFileEditBox>upload</UploadFileEditBox>" +
                "</Pages><UnknownElement>x</UnknownElement></Script>");
            try
            {
                // The working directory is shared by the whole process, which is why it is set
                // back in finally.
                Environment.CurrentDirectory = sFolder;
                WebScript webScript = new WebScript();
                webScript.InitializeWebScript();

                Assert.Equal("Proceed", webScript.sContinueButton);
                Assert.Equal("upload", webScript.sUploadFileEditBox);
                // Elements the script does not name keep their defaults, and the unknown element
                // does not stop loading.
                Assert.Equal("Continue", webScript.sTermsOfUseButton);
                Assert.Equal("http://www.njmmis.com/logOff.aspx", webScript.sLogoffPageUrl);
            }
            finally
            {
                Environment.CurrentDirectory = sOld;
            }
        }
    }
}
