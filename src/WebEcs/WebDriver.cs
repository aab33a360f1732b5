/*
 * Wraps one WebBrowser control, and the agent reads and drives its pages through it. Each action
 * first finds its target (GetElement by id or name, FindLink by link text, or a scan of the forms
 * or options), logs the result through WriteCapture, and then acts on the element with
 * InvokeMember or SetAttribute. Logging goes to the capture writer handed over by
 * InitializeCaptureLog and is skipped until then. Navigation returns before the page has loaded,
 * so a read right after NavigateToUrl or GoBack can still see the previous document. The two link
 * scans make each href absolute against the current page and collect the links whose file name or
 * text contains one of the given date strings.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace WebEcs
{
    /// <summary>
    /// Drives the embedded browser: every page read and click of the agent goes through here, on
    /// the WebBrowser control that WebViewer places in its form. Elements are named by id or by
    /// name, as the browser's GetElementById finds both. An element or link that is not on the
    /// page is written to the capture file and throws.
    /// </summary>
    public class WebDriver
    {
        private WebBrowser webBrowser;
        /// <summary>
        /// Null until InitializeCaptureLog is called, and WriteCapture then writes nothing; once
        /// set, writes go through WebEcsBase.WriteCaptureElement, which locks on the writer,
        /// because other code writes to the same writer.
        /// </summary>
        private XmlTextWriter xtwCapture;

        public WebDriver()
        {
            webBrowser = new WebBrowser();
        }

        public WebBrowser GetWebBrowser()
        {
            return webBrowser;
        }

        /* Keeps the agent's capture writer
         * 
         */
        public void InitializeCaptureLog(XmlTextWriter xtwCaptureIn)
        {
            xtwCapture = xtwCaptureIn;
        }

        private void WriteCapture(string sText)
        {
            if (xtwCapture != null)
                WebEcsBase.WriteCaptureElement(xtwCapture, "WebDriver", sText);
        }

        /* Navigation
         * 
         */
        public void NavigateToUrl(string sUrl)
        {
            WriteCapture("Navigate to '" + sUrl + "'");
            // WebBrowser.Navigate only starts the load, so Document and Url still describe the old
            // page when this returns.
            webBrowser.Navigate(sUrl);
        }

        public void GoBack()
        {
            WriteCapture("Go back");
            webBrowser.GoBack();
        }

        public string GetLocationUrl()
        {
            // Url is null before the first navigation, so an empty string is returned instead and
            // callers can compare it without a null check.
            return (webBrowser.Url == null) ? "" : webBrowser.Url.ToString();
        }

        public string GetLocationName()
        {
            return (webBrowser.Document == null) ? "" : webBrowser.Document.Title;
        }

        /* Page text
         * 
         */
        public bool CheckPageForMessage(string sText)
        {
            // A plain case-sensitive search of the body text. An empty sText is always reported as
            // found, because IndexOf gives 0 for it.
            bool bFound = GetPageText().IndexOf(sText) >= 0;
            WriteCapture("Page text '" + sText + "' " + (bFound ? "found" : "not found"));
            return bFound;
        }

        public bool CheckPageForError(string sText)
        {
            return CheckPageForMessage(sText);
        }

        private string GetPageText()
        {
            // With no page loaded, or no body, the text is empty, so the message checks report not
            // found rather than throwing.
            if (webBrowser.Document == null || webBrowser.Document.Body == null)
                return "";
            return webBrowser.Document.Body.InnerText ?? "";
        }

        public void CreateTextFileFromDocument(string sFile)
        {
            WriteCapture("Saving page text to '" + sFile + "'");
            // WriteAllText replaces any file already at sFile instead of appending to it.
            File.WriteAllText(sFile, GetPageText());
        }

        /* Elements by id or name
         * 
         */
        private HtmlElement GetElement(string sName)
        {
            HtmlElement heElement = (webBrowser.Document == null) ? null : webBrowser.Document.GetElementById(sName);
            // The lookup is logged before the throw, so the capture file shows the last element
            // the agent asked for.
            WriteCapture("Element '" + sName + "' " + (heElement == null ? "not found" : "found"));
            if (heElement == null)
                throw new Exception("Element '" + sName + "' not found on page");
            return heElement;
        }

        public void ClickButton(string sName)
        {
            // This is the same click as ClickCheckbox, and the page's own handling of the click
            // decides what it does.
            GetElement(sName).InvokeMember("click");
        }

        public void ClickCheckbox(string sName)
        {
            GetElement(sName).InvokeMember("click");
        }

        public void SetEditBoxValue(string sName, string sValue)
        {
            GetElement(sName).SetAttribute("value", sValue);
        }

        public void ClickAndSetEditBox(string sName, string sValue)
        {
            HtmlElement heElement = GetElement(sName);
            // The field is clicked first and only then given its value.
            heElement.InvokeMember("click");
            heElement.SetAttribute("value", sValue);
        }

        public void SetDropBoxValue(string sName, string sText)
        {
            foreach (HtmlElement heOption in GetElement(sName).GetElementsByTagName("option"))
            {
                // Matches the trimmed visible text and not the value attribute, exactly and
                // case-sensitively: an option written as "<option value='2'> Upload </option>" is
                // found by "Upload" and not by "2".
                if (heOption.InnerText.Trim() == sText)
                {
                    WriteCapture("Option '" + sText + "' found");
                    heOption.SetAttribute("selected", "selected");
                    return;
                }
            }
            WriteCapture("Option '" + sText + "' not found");
            throw new Exception("Option '" + sText + "' not found in '" + sName + "'");
        }

        public void SubmitFormByName(string sName)
        {
            // The first form whose name attribute equals sName is submitted, and any later form
            // with the same name is never reached.
            foreach (HtmlElement heForm in webBrowser.Document.Forms)
            {
                if (heForm.Name == sName)
                {
                    WriteCapture("Form '" + sName + "' found");
                    heForm.InvokeMember("submit");
                    return;
                }
            }
            WriteCapture("Form '" + sName + "' not found");
            throw new Exception("Form '" + sName + "' not found on page");
        }

        /* Links by text
         * 
         */
        public void ClickLink(string sText)
        {
            FindLink(sText, false).InvokeMember("click");
        }

        public void ClickExactLink(string sText)
        {
            FindLink(sText, true).InvokeMember("click");
        }

        private HtmlElement FindLink(string sText, bool bExact)
        {
            if (webBrowser.Document != null)
            {
                foreach (HtmlElement heLink in webBrowser.Document.Links)
                {
                    // Text is trimmed before the comparison. In the contains mode the first link
                    // in page order wins, so "Download" picks a "Download All" link that comes
                    // before a link reading just "Download".
                    string sLinkText = (heLink.InnerText ?? "").Trim();
                    if (bExact ? sLinkText == sText : sLinkText.IndexOf(sText) >= 0)
                    {
                        WriteCapture("Link '" + sText + "' found");
                        return heLink;
                    }
                }
            }
            WriteCapture("Link '" + sText + "' not found");
            throw new Exception("Link '" + sText + "' not found on page");
        }

        private string GetAbsoluteHref(HtmlElement heLink)
        {
            return new Uri(webBrowser.Url, heLink.GetAttribute("href")).ToString();
        }

        private bool ContainsAny(string sText, ArrayList alParts)
        {
            foreach (string sPart in alParts)
            {
                // A match on any one part is enough, and an empty list never matches.
                if (sText.IndexOf(sPart) >= 0)
                    return true;
            }
            return false;
        }

        /* Adds the links whose file name (after the href's last '=') has one of the file types
         * and one of the dates
         */
        public void GetFileNamesAndLinksHref(ArrayList alFileTypes, ArrayList alDates, ArrayList alLinks)
        {
            foreach (HtmlElement heLink in webBrowser.Document.Links)
            {
                string sHref = GetAbsoluteHref(heLink);
                // The file name is whatever follows the last '=' in the href. An href without '='
                // is kept whole, since LastIndexOf gives -1 and the Substring then starts at 0.
                string sFileName = sHref.Substring(sHref.LastIndexOf("=") + 1);

                bool bType = false;
                foreach (string sFileType in alFileTypes)
                {
                    // The loop does not stop at the first match, but the result is the same. Case
                    // is ignored, so a type ".zip" accepts "x.ZIP".
                    if (sFileName.EndsWith(sFileType, StringComparison.OrdinalIgnoreCase))
                        bType = true;
                }

                if (bType && ContainsAny(sFileName, alDates))
                {
                    WriteCapture("File link '" + sHref + "' found");
                    // The same href found twice on the page is added twice.
                    alLinks.Add(sHref);
                }
            }
        }

        /* Adds link text and link of the links whose text has one of the dates and not sLeaveOut;
         * the file types are not applied
         */
        public void GetFileNamesAndLinksWithoutFilter(ArrayList alFileTypes, ArrayList alDates, string sLeaveOut, Hashtable htLinks)
        {
            foreach (HtmlElement heLink in webBrowser.Document.Links)
            {
                string sLinkText = (heLink.InnerText ?? "").Trim();
                if (ContainsAny(sLinkText, alDates) && sLinkText.IndexOf(sLeaveOut) < 0)
                {
                    WriteCapture("File link '" + sLinkText + "' found");
                    // Keyed by link text, so a later link with the same text replaces the href of
                    // an earlier one.
                    htLinks[sLinkText] = GetAbsoluteHref(heLink);
                }
            }
        }
    }
}
