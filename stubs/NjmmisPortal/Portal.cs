// Stand-in for the NJMMIS portal (the web site the agent logs in to). It serves, on 127.0.0.1,
// the pages with the ids, names, link texts and messages that the agent's script names, and does
// the work behind them: it checks the accounts in its data folder, stores uploaded claim files
// and lists the report and remittance files in its folders. A line a request goes to the console.
//
// Start: mono NjmmisPortal.exe <port> <data folder>
// Data folder: accounts.txt (a line an account: username,password,state with state ok, disabled,
// change or expiring), reports/, remittances/, uploads/<claim type>/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace NjmmisPortal
{
    class Portal
    {
        const string TERMS_HEADING = "NJMMIS Terms of Use and Licensing Agreement(s)";

        static string sData;
        static Dictionary<string, Session> dcSessions = new Dictionary<string, Session>();
        static Encoding encLatin1 = Encoding.GetEncoding(28591);

        class Session
        {
            public bool bTerms;
            public string sUser;
            public bool bLoggedIn;
        }

        class Request
        {
            public HttpListenerRequest hlrRequest;
            public Session sSession;
            public Dictionary<string, string> dcForm = new Dictionary<string, string>();
            public List<KeyValuePair<string, byte[]>> lsFiles = new List<KeyValuePair<string, byte[]>>();
            public string sLog = "";

            public string Field(string sName)
            {
                return dcForm.ContainsKey(sName) ? dcForm[sName] : "";
            }
        }

        static void Main(string[] args)
        {
            sData = args[1];
            HttpListener hlListener = new HttpListener();
            hlListener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            hlListener.Start();
            Log("NJMMIS portal stand-in on http://127.0.0.1:" + args[0] + "/ with data " + sData);

            while (true)
            {
                HttpListenerContext hlcContext = hlListener.GetContext();
                try
                {
                    Handle(hlcContext);
                }
                catch (Exception exc)
                {
                    Log("error " + exc.Message);
                    hlcContext.Response.StatusCode = 500;
                }
                hlcContext.Response.Close();
            }
        }

        static void Log(string sLine)
        {
            Console.WriteLine(sLine);
            Console.Out.Flush();
        }

        static void Handle(HttpListenerContext hlcContext)
        {
            Request rRequest = new Request { hlrRequest = hlcContext.Request };
            HttpListenerResponse hlrResponse = hlcContext.Response;

            Cookie cSession = rRequest.hlrRequest.Cookies["PortalSession"];
            if (cSession == null || !dcSessions.ContainsKey(cSession.Value))
            {
                cSession = new Cookie("PortalSession", Guid.NewGuid().ToString("N"), "/");
                dcSessions[cSession.Value] = new Session();
                hlrResponse.AppendCookie(cSession);
            }
            rRequest.sSession = dcSessions[cSession.Value];
            if (rRequest.hlrRequest.HttpMethod == "POST")
                ReadForm(rRequest);

            string sPage = rRequest.hlrRequest.Url.AbsolutePath.TrimStart('/').ToLowerInvariant();
            string sFile = Path.GetFileName(rRequest.hlrRequest.QueryString["file"] ?? "");
            string sHtml;

            if (sPage == "login.aspx")
                sHtml = LoginPage(rRequest);
            else if (sPage == "logoff.aspx")
            {
                dcSessions.Remove(cSession.Value);
                rRequest.sLog = "logoff " + rRequest.sSession.sUser;
                sHtml = Page("Log Off", "<p>You have been logged off.</p><a href=\"login.aspx\">Login</a>");
            }
            else if (sPage == "changepassword.aspx" && rRequest.sSession.sUser != null)
                sHtml = ChangePasswordPage(rRequest);
            else if (!rRequest.sSession.bLoggedIn)
            {
                hlrResponse.StatusCode = 403;
                sHtml = Page("Not logged in", "<p>You are not logged in.</p><a href=\"login.aspx\">Login</a>");
            }
            else if (sPage == "default.aspx")
                sHtml = HomePage();
            else if (sPage == "claimfileupload.aspx")
                sHtml = UploadPage(rRequest);
            else if (sPage == "recentuploads.aspx" && sFile.Length > 0)
            {
                SendFile(hlrResponse, Path.Combine(sData, "reports", sFile), "text/plain", null);
                sHtml = null;
            }
            else if (sPage == "recentuploads.aspx")
                sHtml = FileListPage("Recent Uploads", "reports", "recentUploads.aspx");
            else if (sPage == "claimfiledownload.aspx" && sFile.Length > 0)
            {
                SendFile(hlrResponse, Path.Combine(sData, "remittances", sFile), "application/octet-stream", sFile);
                sHtml = null;
            }
            else if (sPage == "claimfiledownload.aspx")
                sHtml = FileListPage("Download Files", "remittances", "claimFileDownload.aspx");
            else
            {
                hlrResponse.StatusCode = 404;
                sHtml = Page("Not Found", "<p>The page cannot be found.</p>");
            }

            Log(rRequest.hlrRequest.HttpMethod + " " + rRequest.hlrRequest.Url.PathAndQuery + " " + rRequest.sLog);
            if (sHtml != null)
            {
                byte[] abHtml = Encoding.UTF8.GetBytes(sHtml);
                hlrResponse.ContentType = "text/html; charset=utf-8";
                hlrResponse.OutputStream.Write(abHtml, 0, abHtml.Length);
            }
        }

        /* Form fields, url-encoded or multipart/form-data with files
         * 
         */
        static void ReadForm(Request rRequest)
        {
            MemoryStream msBody = new MemoryStream();
            rRequest.hlrRequest.InputStream.CopyTo(msBody);
            string sBody = encLatin1.GetString(msBody.ToArray());
            string sContentType = rRequest.hlrRequest.ContentType ?? "";

            if (!sContentType.StartsWith("multipart/form-data"))
            {
                foreach (string sPair in sBody.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] asPair = sPair.Split(new[] { '=' }, 2);
                    rRequest.dcForm[Unescape(asPair[0])] = (asPair.Length > 1) ? Unescape(asPair[1]) : "";
                }
                return;
            }

            string sBoundary = "--" + sContentType.Substring(sContentType.IndexOf("boundary=") + 9).Trim('"');
            foreach (string sPart in sBody.Split(new[] { sBoundary }, StringSplitOptions.None))
            {
                int iHeader = sPart.IndexOf("\r\n\r\n");
                if (iHeader < 0)
                    continue;
                string sHeader = sPart.Substring(0, iHeader);
                string sValue = sPart.Substring(iHeader + 4);
                if (sValue.EndsWith("\r\n"))
                    sValue = sValue.Substring(0, sValue.Length - 2);

                string sName = Regex.Match(sHeader, "\\bname=\"([^\"]*)\"").Groups[1].Value;
                Match mFile = Regex.Match(sHeader, "filename=\"([^\"]*)\"");
                if (!mFile.Success)
                    rRequest.dcForm[sName] = Encoding.UTF8.GetString(encLatin1.GetBytes(sValue));
                else if (mFile.Groups[1].Value.Length > 0)
                    rRequest.lsFiles.Add(new KeyValuePair<string, byte[]>(Path.GetFileName(mFile.Groups[1].Value), encLatin1.GetBytes(sValue)));
            }
        }

        static string Unescape(string sText)
        {
            return Uri.UnescapeDataString(Encoding.UTF8.GetString(encLatin1.GetBytes(sText)).Replace('+', ' '));
        }

        static string Page(string sTitle, string sBody)
        {
            return "<html><head><title>NJMMIS - " + WebUtility.HtmlEncode(sTitle) + "</title></head><body><h1>" +
                WebUtility.HtmlEncode(sTitle) + "</h1>" + sBody + "</body></html>";
        }

        static void SendFile(HttpListenerResponse hlrResponse, string sPath, string sType, string sAttachment)
        {
            if (!File.Exists(sPath))
            {
                hlrResponse.StatusCode = 404;
                return;
            }
            byte[] abData = File.ReadAllBytes(sPath);
            hlrResponse.ContentType = sType;
            if (sAttachment != null)
                hlrResponse.AddHeader("Content-Disposition", "attachment; filename=" + sAttachment);
            hlrResponse.OutputStream.Write(abData, 0, abData.Length);
        }

        /* Accounts: a line each, username,password,state
         * 
         */
        static List<string[]> ReadAccounts()
        {
            return File.ReadAllLines(Path.Combine(sData, "accounts.txt")).Where(s => s.Trim().Length > 0)
                .Select(s => s.Split(',').Select(sPart => sPart.Trim()).ToArray()).ToList();
        }

        static void WriteAccounts(List<string[]> lsAccounts)
        {
            File.WriteAllLines(Path.Combine(sData, "accounts.txt"), lsAccounts.Select(asAccount => String.Join(",", asAccount)));
        }

        /* Terms of use first in a session, then the login form and its answers
         * 
         */
        static string LoginPage(Request rRequest)
        {
            Session sSession = rRequest.sSession;
            bool bPosted = rRequest.hlrRequest.HttpMethod == "POST";

            if (bPosted && !rRequest.dcForm.ContainsKey("txtUserName"))
            {
                sSession.bTerms = rRequest.dcForm.ContainsKey("chkbx");
                rRequest.sLog = sSession.bTerms ? "terms accepted" : "terms not accepted";
                if (sSession.bTerms)
                    return Page("Terms Accepted", "<p>Thank you. Continue to the login page.</p><a href=\"login.aspx\">Link</a>");
            }
            if (!sSession.bTerms)
            {
                return Page(TERMS_HEADING, "<p>Use of this system is subject to the terms below.</p>" +
                    "<form name=\"Form1\" id=\"Form1\" method=\"post\" action=\"login.aspx\">" +
                    "<input type=\"checkbox\" name=\"chkbx\" id=\"chkbx\" value=\"on\"/> I agree to the terms of use " +
                    "<input type=\"submit\" name=\"Continue\" id=\"Continue\" value=\"Continue\"/></form>");
            }
            if (!bPosted)
                return LoginForm("");

            string sUser = rRequest.Field("txtUserName");
            string sPassword = rRequest.Field("txtPassword");
            string[] asAccount = ReadAccounts().FirstOrDefault(asA => asA[0] == sUser);
            string sOutcome;
            string sHtml = null;

            if (sUser.Length == 0)
                sOutcome = "Username is required.";
            else if (sPassword.Length == 0)
                sOutcome = "Password is required.";
            else if (asAccount == null || asAccount[1] != sPassword)
                sOutcome = "Please enter a valid username and password.";
            else if (asAccount[2] == "disabled")
                sOutcome = "Your account is currently disabled.";
            else
            {
                sOutcome = asAccount[2];
                sSession.sUser = sUser;
                sSession.bLoggedIn = asAccount[2] != "change";
                if (asAccount[2] == "change")
                    sHtml = ChangePasswordForm("Your password must be changed before you continue.");
                else if (asAccount[2] == "expiring")
                    sHtml = Page("Password Expiration", "<p>Your password is going to expire in 5 days.</p>" +
                        "<a href=\"default.aspx\">Continue</a>");
                else
                    sHtml = HomePage();
            }

            rRequest.sLog = "login '" + sUser + "' " + sOutcome;
            return sHtml ?? LoginForm(sOutcome);
        }

        static string LoginForm(string sMessage)
        {
            return Page("Login", "<p>" + WebUtility.HtmlEncode(sMessage) + "</p>" +
                "<form name=\"loginForm\" method=\"post\" action=\"login.aspx\">" +
                "Username <input type=\"text\" name=\"txtUserName\" id=\"txtUserName\"/> " +
                "Password <input type=\"password\" name=\"txtPassword\" id=\"txtPassword\"/> " +
                "<input type=\"submit\" name=\"btnSubmit\" id=\"btnSubmit\" value=\"Login\"/></form>");
        }

        static string ChangePasswordForm(string sMessage)
        {
            return Page("Change your password", "<p>" + WebUtility.HtmlEncode(sMessage) + "</p>" +
                "<form name=\"changeForm\" method=\"post\" action=\"changePassword.aspx\">" +
                "Current password <input type=\"password\" name=\"txtCurrentPassword\" id=\"txtCurrentPassword\"/> " +
                "New password <input type=\"password\" name=\"txtNewPassword1\" id=\"txtNewPassword1\"/> " +
                "Confirm new password <input type=\"password\" name=\"txtNewPassword2\" id=\"txtNewPassword2\"/> " +
                "<input type=\"submit\" name=\"btnSubmit\" id=\"btnSubmit\" value=\"Change Password\"/></form>");
        }

        /* The current password must be right, the new ones equal and different from it
         * 
         */
        static string ChangePasswordPage(Request rRequest)
        {
            if (rRequest.hlrRequest.HttpMethod != "POST")
                return ChangePasswordForm("");

            List<string[]> lsAccounts = ReadAccounts();
            string[] asAccount = lsAccounts.First(asA => asA[0] == rRequest.sSession.sUser);
            string sNew = rRequest.Field("txtNewPassword1");
            string sError = null;

            if (rRequest.Field("txtCurrentPassword") != asAccount[1])
                sError = "The current password is not correct.";
            else if (sNew.Length == 0 || sNew != rRequest.Field("txtNewPassword2"))
                sError = "The new passwords do not match.";
            else if (sNew == asAccount[1])
                sError = "The new password must differ from the current password.";

            rRequest.sLog = "password change '" + asAccount[0] + "' " + (sError ?? "ok");
            if (sError != null)
                return ChangePasswordForm(sError);

            asAccount[1] = sNew;
            asAccount[2] = "ok";
            WriteAccounts(lsAccounts);
            rRequest.sSession.bLoggedIn = true;
            return Page("Password Changed", "<p>Your password has been updated.</p><a href=\"default.aspx\">Click here to login in.</a>");
        }

        /* The menu of every page of a logged-in session
         * 
         */
        const string MENU = "<ul><li><a href=\"claimFileUpload.aspx\">Upload Files</a></li>" +
            "<li><a href=\"recentUploads.aspx\">Recent Uploads</a></li>" +
            "<li><a href=\"claimFileDownload.aspx\">Download Files</a></li>" +
            "<li><a href=\"logOff.aspx\">Log Off HIPAA</a></li></ul>";

        static string HomePage()
        {
            return Page("Home", MENU);
        }

        /* Claim files land in uploads/<claim type>/
         * 
         */
        static string UploadPage(Request rRequest)
        {
            string sMessage = "";
            if (rRequest.hlrRequest.HttpMethod == "POST")
            {
                string sClaimType = Path.GetFileName(rRequest.Field("ddlClaimTypes"));
                string sFolder = Path.Combine(sData, "uploads", sClaimType);
                Directory.CreateDirectory(sFolder);
                foreach (KeyValuePair<string, byte[]> kvFile in rRequest.lsFiles)
                    File.WriteAllBytes(Path.Combine(sFolder, kvFile.Key), kvFile.Value);

                rRequest.sLog = "upload " + sClaimType + ": " + String.Join(", ", rRequest.lsFiles.Select(kvFile => kvFile.Key));
                sMessage = (rRequest.lsFiles.Count > 0) ? "Your file has been successfully uploaded." : "No file was sent.";
            }

            StringBuilder sbBoxes = new StringBuilder();
            for (int i = 1; i <= 5; i++)
                sbBoxes.Append("<input type=\"file\" name=\"file" + i + "\" id=\"file" + i + "\"/><br/>");

            return Page("Upload Files", "<p>" + sMessage + "</p>" +
                "<form name=\"uploadForm\" method=\"post\" action=\"claimFileUpload.aspx\" enctype=\"multipart/form-data\">" +
                "<select name=\"ddlClaimTypes\" id=\"ddlClaimTypes\"><option value=\"\">Select</option>" +
                "<option value=\"Professional\">Professional</option><option value=\"Institutional\">Institutional</option>" +
                "<option value=\"Dental\">Dental</option></select><br/>" + sbBoxes +
                "<input type=\"submit\" name=\"btnUpload\" id=\"btnUpload\" value=\"Upload\"/></form>" + MENU);
        }

        static string FileListPage(string sTitle, string sFolder, string sPage)
        {
            StringBuilder sbLinks = new StringBuilder("<ul>");
            string sPath = Path.Combine(sData, sFolder);
            foreach (string sFile in Directory.Exists(sPath) ? Directory.GetFiles(sPath).OrderBy(s => s) : Enumerable.Empty<string>())
            {
                string sName = Path.GetFileName(sFile);
                sbLinks.Append("<li><a href=\"" + sPage + "?file=" + Uri.EscapeDataString(sName) + "\">" + WebUtility.HtmlEncode(sName) + "</a></li>");
            }
            return Page(sTitle, sbLinks + "</ul>" + MENU);
        }
    }
}
