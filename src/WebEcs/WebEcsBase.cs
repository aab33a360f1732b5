/*
 * Loads the agent's settings from the startup script into public fields, works out from them which
 * transfers to run and which days to fetch, and writes per-user browser settings in the registry.
 * Results are reported as lines appended to the activity, error and status files and as elements
 * in the XML capture file. WriteCaptureFile with iNew 1 opens the capture writer, which other code
 * can share through WriteCaptureElement, and QuitWebAgent closes it, so these two calls must come
 * before and after every other capture write. Failures while reading the script or writing the
 * registry are caught and reported through WriteExceptionError instead of being thrown.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;

namespace WebEcs
{
    /// <summary>
    /// Base of the portal agents. Holds the startup script's values and writes the activity,
    /// capture, error and status files that the launcher reads. All files live in the working
    /// directory, where the launcher starts the agent.
    /// </summary>
    public class WebEcsBase
    {
        const string STARTUP_SCRIPT_FILE = "WebEcsStartup.ccs";
        const string ACTIVITY_FILE = "WebEcsActivity.txt";
        const string CAPTURE_FILE = "WebEcsCapture.xml";
        const string ERROR_FILE = "WebEcsError.txt";
        const string STATUS_FILE = "WebEcsStatus.txt";

        /// <summary>
        /// Error codes. Code 3 is the portal could not be reached (WebViewer writes it).
        /// </summary>
        public int USER_LOGIN_ERROR = 2;
        /// <summary>
        /// Written as the leading number of an error file line by WriteErrorFile.
        /// </summary>
        public int USER_ABORT_ERROR = 4;
        public int EXCEPTION_ERROR = 5;

        /// <summary>
        /// Status codes.
        /// </summary>
        public int WEB_ECS_PASSWORD_CHANGE = 1;
        /// <summary>
        /// Written as the leading number of a status file line; QuitWebAgent writes this one.
        /// </summary>
        public int WEB_ECS_FINISHED = 2;

        /// <summary>
        /// These stay empty strings when the script is missing or lacks the element, so callers see
        /// "" and never null.
        /// </summary>
        public string sUsername = "";
        public string sPassword = "";
        public string sNewPassword = "";
        public string sTransmitMode = "";
        /// <summary>
        /// Gets one entry for each FileType element, in script order, and duplicates are kept.
        /// </summary>
        public ArrayList alFileTypes = new ArrayList();
        public string sDownloadFrom = "";
        public string sDownloadThru = "";

        /// <summary>
        /// Titles of the browser's popups, set by InitializeOsSpecifics.
        /// </summary>
        public string sFileDownloadTitle = "File Download";
        public string sFileUploadTitle = "Choose File to Upload";

        /// <summary>
        /// Null until WriteCaptureFile is called with iNew 1. Any capture write before that fails,
        /// because WriteCaptureElement locks on the writer, and a lock on null throws.
        /// </summary>
        public XmlTextWriter XmlCaptureWriter;

        /* Reads the startup script, if present; unknown elements are ignored
         * 
         */
        public void LoadStartupScript()
        {
            try
            {
                if (File.Exists(STARTUP_SCRIPT_FILE))
                {
                    using (XmlTextReader xtrReader = new XmlTextReader(STARTUP_SCRIPT_FILE))
                    {
                        // With no resolver, DTDs and external entities named in the script are not
                        // fetched.
                        xtrReader.XmlResolver = null;
                        // Moves onto the first node of the script (the declaration or the root),
                        // which the loop then passes over.
                        xtrReader.Read();
                        while (xtrReader.Read())
                        {
                            if (xtrReader.IsStartElement())
                            {
                                ProcessStartupElement(xtrReader);
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // A parse error stops the reading there, and values read before it are kept.
                // Reporting it writes to the capture file, so that file must already be open.
                WriteExceptionError("Cannot read startup script '" + STARTUP_SCRIPT_FILE + "'", exc);
            }
        }

        private void ProcessStartupElement(XmlTextReader xtrReader)
        {
            if (xtrReader.Name == "Username")
                sUsername = ReadElementValue(xtrReader);
            else if (xtrReader.Name == "Password")
                sPassword = ReadElementValue(xtrReader);
            else if (xtrReader.Name == "NewPassword")
                sNewPassword = ReadElementValue(xtrReader);
            else if (xtrReader.Name == "TransmitMode")
                sTransmitMode = ReadElementValue(xtrReader);
            else if (xtrReader.Name == "FileType")
                alFileTypes.Add(ReadElementValue(xtrReader));
            else if (xtrReader.Name == "DownloadFrom")
                sDownloadFrom = ReadElementValue(xtrReader);
            else if (xtrReader.Name == "DownloadThru")
                sDownloadThru = ReadElementValue(xtrReader);
        }

        private string ReadElementValue(XmlTextReader xtrReader)
        {
            // Steps from the start tag onto the content and reads the text:
            // <Username>abc</Username> gives "abc".
            xtrReader.Read();
            return xtrReader.ReadString();
        }

        /* Transmit mode: 1 upload, 2 download, 3 upload and download, 4 download (.zip),
         * 5 remittance, 6 upload and remittance
         */
        public bool CheckIfDoingUpload(string sMode)
        {
            // Modes are compared as strings, so any other value, including "", selects none of the
            // three kinds of transfer.
            return sMode == "1" || sMode == "3" || sMode == "6";
        }

        public bool CheckIfDoingDownload(string sMode)
        {
            return sMode == "2" || sMode == "3" || sMode == "4";
        }

        public bool CheckIfDoingRemittance(string sMode)
        {
            return sMode == "5" || sMode == "6";
        }

        /* Fills alDates with each day from sFrom through sThru (MM/dd/yyyy) as yyyyMMdd. An empty
         * sFrom means iDays days before today, an empty sThru means today.
         */
        public void GenerateDownloadDateRange(string sFrom, string sThru, ArrayList alDates, int iDays)
        {
            // The date must match MM/dd/yyyy exactly, and a month or day written with one digit
            // makes ParseExact throw. Example: both strings empty with iDays 2 gives the day two
            // days ago, yesterday and today, so three entries.
            DateTime dtFrom = (sFrom.Length == 0) ? DateTime.Today.AddDays(-iDays) :
                DateTime.ParseExact(sFrom, "MM/dd/yyyy", CultureInfo.InvariantCulture);
            DateTime dtThru = (sThru.Length == 0) ? DateTime.Today :
                DateTime.ParseExact(sThru, "MM/dd/yyyy", CultureInfo.InvariantCulture);

            // When the start date is after the end date the loop never runs and alDates gets
            // nothing.
            for (DateTime dtDay = dtFrom; dtDay <= dtThru; dtDay = dtDay.AddDays(1))
            {
                // The invariant culture keeps the Gregorian calendar and Western digits whatever
                // the user's culture is.
                alDates.Add(dtDay.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            }
        }

        /* Sets the titles of the browser popups, which differ before Windows Vista
         * 
         */
        public void InitializeOsSpecifics()
        {
            OperatingSystem os = Environment.OSVersion;
            // Version 6 is Windows Vista. Win32Windows is the Windows 9x family. Any other
            // platform, such as Unix under Mono, gets the newer titles.
            if ((os.Platform == PlatformID.Win32NT && os.Version.Major < 6) || os.Platform == PlatformID.Win32Windows)
            {
                sFileDownloadTitle = "File Download - Security Warning";
                sFileUploadTitle = "Choose file";
            }
            else
            {
                sFileDownloadTitle = "File Download";
                sFileUploadTitle = "Choose File to Upload";
            }
            // Writes to the capture file, so it must already be open.
            WriteCaptureFile("Popup titles '" + sFileDownloadTitle + "' and '" + sFileUploadTitle + "'", 0);
        }

        /* Browser settings in the registry
         * 
         */
        public void SetDownloadDirectoryInRegistry(string sDirectory)
        {
            SetRegistryValue("Software\\Microsoft\\Internet Explorer\\Main", "Default Download Directory", sDirectory, RegistryValueKind.String);
        }

        public void SetWebsiteAsTrustedSiteInRegistry(string sHost, string sDomain)
        {
            // The host is a subkey under its domain, and a value of 2 for the scheme puts that
            // host in Internet Explorer's Trusted sites zone.
            string sKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\\Domains\\" + sDomain + "\\" + sHost;
            SetRegistryValue(sKey, "http", 2, RegistryValueKind.DWord);
            SetRegistryValue(sKey, "https", 2, RegistryValueKind.DWord);
        }

        public void DisableIePopupBlocker()
        {
            SetRegistryValue("Software\\Microsoft\\Internet Explorer\\New Windows", "PopupMgr", "no", RegistryValueKind.String);
        }

        private void SetRegistryValue(string sKey, string sName, object oValue, RegistryValueKind rvkKind)
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it if not. Any failure is
                // logged and not rethrown, so the agent carries on without the setting.
                RegistryKey rkKey = Registry.CurrentUser.CreateSubKey(sKey);
                rkKey.SetValue(sName, oValue, rvkKind);
                rkKey.Close();
                WriteCaptureFile("Registry 'HKEY_CURRENT_USER\\" + sKey + "' value '" + sName + "' set to '" + oValue + "'", 0);
            }
            catch (Exception exc)
            {
                WriteExceptionError("Cannot set registry value '" + sName + "'", exc);
            }
        }

        /* Agent files
         * 
         */
        public void WriteActivityFile(string sText)
        {
            // In the custom format the '/' is replaced by the current culture's date separator, so
            // the slashes appear only where that separator is '/'.
            AppendLine(ACTIVITY_FILE, DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + " " + sText);
        }

        public void WriteErrorFile(string sText, int iErrorCode)
        {
            // Each line is the code, a space, then the text. The file is only ever appended to
            // here and never cleared.
            AppendLine(ERROR_FILE, iErrorCode + " " + sText);
        }

        public void WriteStatusFile(int iStatus, string sValue)
        {
            AppendLine(STATUS_FILE, iStatus + " " + sValue);
        }

        public void WriteExceptionError(string sText, Exception exc)
        {
            // One failure is reported in all three files with only the exception message, and no
            // stack trace.
            WriteActivityFile(sText + ": " + exc.Message);
            WriteCaptureFile(sText + ": " + exc.Message, 0);
            WriteErrorFile(sText + ": " + exc.Message, EXCEPTION_ERROR);
        }

        private void AppendLine(string sFile, string sLine)
        {
            // Locks on this object, so appends from the worker threads and the UI thread do not
            // interleave; writers in other processes are not covered.
            lock (this)
            {
                File.AppendAllText(sFile, sLine + Environment.NewLine);
            }
        }

        /* Writes one element to the capture file; iNew 1 begins a new capture file
         * 
         */
        public void WriteCaptureFile(string sText, int iNew)
        {
            if (iNew == 1)
            {
                // Creating the writer with a file name creates the capture file or overwrites an
                // existing one.
                XmlCaptureWriter = new XmlTextWriter(CAPTURE_FILE, Encoding.UTF8);
                XmlCaptureWriter.Formatting = Formatting.Indented;
                XmlCaptureWriter.WriteStartDocument();
                XmlCaptureWriter.WriteStartElement("Capture");
            }

            WriteCaptureElement(XmlCaptureWriter, "Entry", sText);
        }

        /* The capture writer is shared with WebDriver and the worker threads, so writes lock on it
         * 
         */
        internal static void WriteCaptureElement(XmlTextWriter xtwCapture, string sElement, string sText)
        {
            lock (xtwCapture)
            {
                // Once QuitWebAgent has closed the writer, late writes from background threads are
                // dropped instead of throwing.
                if (xtwCapture.WriteState == WriteState.Closed)
                    return;
                xtwCapture.WriteStartElement(sElement);
                xtwCapture.WriteAttributeString("Time", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff"));
                xtwCapture.WriteString(sText);
                xtwCapture.WriteEndElement();
                // Flushed after every element, so the file can be read while the agent runs and
                // keeps its entries if the process dies.
                xtwCapture.Flush();
            }
        }

        /* Writes that the agent finished and closes the capture file
         * 
         */
        public void QuitWebAgent(string sAgentName)
        {
            WriteActivityFile(sAgentName + " Web ECS Finished");
            WriteCaptureFile(sAgentName + " Web ECS Finished", 0);
            WriteStatusFile(WEB_ECS_FINISHED, sAgentName + " Web ECS Finished");

            // Locks on the same writer as WriteCaptureElement, so no element is written halfway
            // through closing. WriteEndDocument also ends the open Capture element.
            lock (XmlCaptureWriter)
            {
                XmlCaptureWriter.WriteEndDocument();
                XmlCaptureWriter.Close();
            }
        }
    }
}
