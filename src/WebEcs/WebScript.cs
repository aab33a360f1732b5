/*
 * Holds the settings for the web session: local upload and download folders, page URLs, element
 * names, link and button texts and expected page messages. Each field starts with a built-in
 * default. InitializeWebScript replaces defaults with values from an XML script file at a fixed
 * path. Every start element whose name equals one of the string constants overwrites the matching
 * field. Elements with other names are ignored, and a missing file leaves every default in place.
 */
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace WebEcs
{
    public class WebScript
    {
        /// <summary>
        /// Fixed absolute path to the optional script file; InitializeWebScript does nothing if it
        /// is absent.
        /// </summary>
        const string MEDICAID_NJ_SCRIPT_FILE = "c:\\norrimex\\ecs\\MedicaidNj\\MedicaidNjScript.ccs";

        /// <summary>
        /// Element names looked up in the script file. Each constant maps to exactly one public
        /// field below, and all names differ, so at most one branch in ProcessXmlElement matches
        /// any element.
        /// </summary>
        const string SCRIPT_VERSION = "ScriptVersion";
        const string UPLOAD_DIRECTORY = "UploadDirectory";
        const string DOWNLOAD_DIRECTORY = "DownloadDirectory";

        const string HOME_PAGE_URL = "HomePageUrl";
        const string LOGIN_PAGE_URL = "LoginPageUrl";
        const string LOGIN_PAGE_LINK = "LoginPageLink";
        const string DOMAIN = "Domain";
        const string HOST = "Host";

        /// <summary>
        /// Names of the terms-of-use form controls.
        /// </summary>
        const string TERMS_OF_USE_FORM = "TermsOfUseForm";
        const string TERMS_OF_USE_CHECKBOX = "TermsOfUseCheckBox";
        const string TERMS_OF_USE_BUTTON = "TermsOfUseButton";

        const string USERNAME_EDITBOX = "UsernameEditBox";
        const string PASSWORD_EDITBOX = "PasswordEditBox";
        const string SUBMIT_BUTTON = "SubmitButton";

        /// <summary>
        /// Element names for the login error texts, followed by those for the password change flow.
        /// </summary>
        const string LOGIN_FAILED_MESSAGE = "LoginFailedMessage";
        const string ACCOUNT_DISABLED_MESSAGE = "AccountDisabledMessage";
        const string USERNAME_REQUIRED_MESSAGE = "UsernameRequiredMessage";
        const string PASSWORD_REQUIRED_MESSAGE = "PasswordRequiredMessage";

        const string PASSWORD_CHANGE_MESSAGE = "PasswordChangeMessage";
        const string PASSWORD_CURRENT_EDITBOX = "PasswordCurrentEditBox";
        const string PASSWORD_NEW_EDITBOX = "PasswordNewEditBox";
        const string PASSWORD_CONFIRM_EDITBOX = "PasswordConfirmEditBox";
        const string PASSWORD_UPDATED_MESSAGE = "PasswordUpdatedMessage";
        const string PASSWORD_EXPIRE_MESSAGE = "PasswordExpireMessage";
        const string CHANGE_PASSWORD_NOW_BUTTON = "ChangePasswordNowButton";
        const string CONTINUE_BUTTON = "Continue";
        const string CLICK_HERE_TO_LOGIN_LINK = "ClickHereToLoginLink";

        /// <summary>
        /// Element names for the upload page, recent-uploads page, download page and log-off
        /// settings.
        /// </summary>
        const string UPLOAD_PAGE_LINK = "UploadPageLink";
        const string UPLOAD_PAGE_URL = "UploadPageUrl";
        const string CLAIMS_TYPE_DROPBOX = "ClaimsTypeDropBox";
        const string UPLOAD_FILE_EDITBOX = "UploadFileEditBox";
        const string UPLOAD_FILE_BUTTON = "UploadFileButton";
        const string UPLOAD_SUCCESS_MESSAGE = "UploadSuccessMessage";

        const string RECENT_UPLOADS_PAGE_LINK = "RecentUploadsPageLink";
        const string RECENT_UPLOADS_PAGE_URL = "RecentUploadsPageUrl";

        const string DOWNLOAD_PAGE_LINK = "DownloadPageLink";
        const string DOWNLOAD_PAGE_URL = "DownloadPageUrl";
        const string LOGOFF_PAGE_LINK = "LogoffPageLink";
        const string LOGOFF_PAGE_URL = "LogoffPageUrl";
        


        /// <summary>
        /// Remains "0" unless the script file has a ScriptVersion element.
        /// </summary>
        public string sVersion = "0";

        /// <summary>
        /// Both default paths end with a backslash. Values read from the script file are stored
        /// exactly as written, so they may not.
        /// </summary>
        public string sUploadDirectory = "c:\\norrimex\\ecs\\MedicaidNj\\Upload\\";
        public string sDownloadDirectory = "c:\\norrimex\\ecs\\MedicaidNj\\Download\\";

        public string sHomePageUrl = "http://www.njmmis.com/default.aspx";
        public string sLoginPageUrl = "https://www.njmmis.com/login.aspx";
        public string sLoginPageLink = "Link";

        /// <summary>
        /// The host and domain are kept apart; MedicaidNjMain passes both to
        /// SetWebsiteAsTrustedSiteInRegistry.
        /// </summary>
        public string sDomain = "njmmis.com";
        public string sHost = "www";

        public string sTermsOfUseForm = "Form1";
        public string sTermsOfUseCheckBox = "chkbx";
        public string sTermsOfUseButton = "Continue";

        public string sUsernameEditBox = "txtUserName";
        public string sPasswordEditBox = "txtPassword";
        public string sSubmitButton = "btnSubmit";

        /// <summary>
        /// Message texts are held as literal strings. A script value replaces the whole text,
        /// including case and punctuation.
        /// </summary>
        public string sLoginFailedMessage = "Please enter a valid username and password.";
        public string sAccountDisabledMessage = "Your account is currently disabled.";
        public string sUsernameRequiredMessage = "Username is required.";
        public string sPasswordRequiredMessage = "Password is required.";

        public string sPasswordChangeMessage = "Change your password";
        public string sPasswordCurrentEditBox = "txtCurrentPassword";
        public string sPasswordNewEditBox = "txtNewPassword1";
        public string sPasswordConfirmEditBox = "txtNewPassword2";
        public string sPasswordUpdatedMessage = "Your password has been updated.";
        public string sPasswordExpireMessage = "Your password is going to expire";
        public string sChangePasswordNowButton = "Change Password Now";
        public string sContinueButton = "Continue";
        public string sClickHereToLoginLink = "Click here to login in.";

        public string sUploadPageLink = "Upload Files";
        public string sUploadPageUrl = "http://www.njmmis.com/claimFileUpload.aspx";
        public string sClaimsTypeDropBox = "ddlClaimTypes";
        public string sUploadFileEditBox = "file";
        public string sUploadFileButton = "btnUpload";
        public string sUploadSuccessMessage = "Your file has been successfully uploaded.";

        public string sRecentUploadsPageLink = "Recent Uploads";
        public string sRecentUploadsPageUrl = "http://www.njmmis.com/recentUploads.aspx";

        public string sDownloadPageLink = "Download Files";
        public string sDownloadPageUrl = "http://www.njmmis.com/claimFileDownload.aspx";
        public string sLogoffPageLink = "Log Off HIPAA";
        public string sLogoffPageUrl = "http://www.njmmis.com/logOff.aspx";
        
     
        /// <summary>
        /// Call this once before reading any setting. MedicaidNjMain reads the directories right
        /// after it returns.
        /// </summary>
        public void InitializeWebScript()
        {
            // With no file, no error is raised and every field keeps its default.
            if (File.Exists(MEDICAID_NJ_SCRIPT_FILE))
            {
                using (XmlTextReader xtrReader = new XmlTextReader(MEDICAID_NJ_SCRIPT_FILE))
                {
                    // A null resolver stops the reader from fetching external resources such as
                    // DTDs referenced by the file.
                    xtrReader.XmlResolver = null;
                    // The first node, usually the XML declaration or root element, is consumed
                    // here and never given to ProcessXmlElement. A setting placed as that first
                    // node would be ignored.
                    xtrReader.Read();
                    // Malformed XML makes Read throw an XmlException. It is not caught here, so it
                    // reaches the MedicaidNjMain constructor.
                    while (xtrReader.Read())
                    {
                        // IsStartElement skips whitespace and comments to the next content node.
                        // Because the reader walks the file flat, settings nested at any depth are
                        // still found.
                        if (xtrReader.IsStartElement())
                        {
                            ProcessXmlElement(xtrReader);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each branch uses the same pattern: Read steps from the start tag to its text, and
        /// ReadString returns that text and stops on the end tag. For example,
        /// &lt;Host&gt;ftp&lt;/Host&gt; sets sHost to "ftp". For &lt;Host&gt;&lt;/Host&gt;, Read
        /// lands on the end tag and ReadString returns "", so the field becomes empty. The text is
        /// not trimmed, so spaces or line breaks inside the element stay in the value. A repeated
        /// element simply overwrites the earlier value.
        /// </summary>
        public void ProcessXmlElement(XmlTextReader xtrReader)
        {
            // After a match the reader sits on the end tag, whose name equals the matched one. The
            // later checks compare different names, so they fall through, and the loop's next Read
            // moves on.
            if (xtrReader.Name == SCRIPT_VERSION)
            {
                xtrReader.Read();
                sVersion = xtrReader.ReadString();
            }

            if (xtrReader.Name == UPLOAD_DIRECTORY)
            {
                xtrReader.Read();
                sUploadDirectory = xtrReader.ReadString();
            }
            if (xtrReader.Name == DOWNLOAD_DIRECTORY)
            {
                xtrReader.Read();
                sDownloadDirectory = xtrReader.ReadString();
            }

            // URL and host settings. The home, login and other URL fields are separate, so
            // overriding one never changes another.
            if (xtrReader.Name == HOME_PAGE_URL)
            {
                xtrReader.Read();
                sHomePageUrl = xtrReader.ReadString();
            }
            if (xtrReader.Name == LOGIN_PAGE_URL)
            {
                xtrReader.Read();
                sLoginPageUrl = xtrReader.ReadString();
            }
            if (xtrReader.Name == LOGIN_PAGE_LINK)
            {
                xtrReader.Read();
                sLoginPageLink = xtrReader.ReadString();
            }
            if (xtrReader.Name == DOMAIN)
            {
                xtrReader.Read();
                sDomain = xtrReader.ReadString();
            }
            if (xtrReader.Name == HOST)
            {
                xtrReader.Read();
                sHost = xtrReader.ReadString();
            }
            // The three terms-of-use values are independent. A file that sets only the checkbox
            // keeps the default form and button names.
            if (xtrReader.Name == TERMS_OF_USE_FORM)
            {
                xtrReader.Read();
                sTermsOfUseForm = xtrReader.ReadString();
            }
            if (xtrReader.Name == TERMS_OF_USE_CHECKBOX)
            {
                xtrReader.Read();
                sTermsOfUseCheckBox = xtrReader.ReadString();
            }
            if (xtrReader.Name == TERMS_OF_USE_BUTTON)
            {
                xtrReader.Read();
                sTermsOfUseButton = xtrReader.ReadString();
            }
            // Login form control names, followed by the expected error texts.
            if (xtrReader.Name == USERNAME_EDITBOX)
            {
                xtrReader.Read();
                sUsernameEditBox = xtrReader.ReadString();
            }
            if (xtrReader.Name == PASSWORD_EDITBOX)
            {
                xtrReader.Read();
                sPasswordEditBox = xtrReader.ReadString();
            }
            if (xtrReader.Name == SUBMIT_BUTTON)
            {
                xtrReader.Read();
                sSubmitButton = xtrReader.ReadString();
            }
            if (xtrReader.Name == LOGIN_FAILED_MESSAGE)
            {
                xtrReader.Read();
                sLoginFailedMessage = xtrReader.ReadString();
            }
            if (xtrReader.Name == ACCOUNT_DISABLED_MESSAGE)
            {
                xtrReader.Read();
                sAccountDisabledMessage = xtrReader.ReadString();
            }
            if (xtrReader.Name == USERNAME_REQUIRED_MESSAGE)
            {
                xtrReader.Read();
                sUsernameRequiredMessage = xtrReader.ReadString();
            }
            if (xtrReader.Name == PASSWORD_REQUIRED_MESSAGE)
            {
                xtrReader.Read();
                sPasswordRequiredMessage = xtrReader.ReadString();
            }
            // Password change and expiry settings. CONTINUE_BUTTON ("Continue") is a different
            // element name from TERMS_OF_USE_BUTTON, even though both fields default to
            // "Continue".
            if (xtrReader.Name == PASSWORD_CHANGE_MESSAGE)
            {
                xtrReader.Read();
                sPasswordChangeMessage = xtrReader.ReadString();
            }
            if (xtrReader.Name == PASSWORD_CURRENT_EDITBOX)
            {
                xtrReader.Read();
                sPasswordCurrentEditBox = xtrReader.ReadString();
            }
            if (xtrReader.Name == PASSWORD_NEW_EDITBOX)
            {
                xtrReader.Read();
                sPasswordNewEditBox = xtrReader.ReadString();
            }
            if (xtrReader.Name == PASSWORD_CONFIRM_EDITBOX)
            {
                xtrReader.Read();
                sPasswordConfirmEditBox = xtrReader.ReadString();
            }
            if (xtrReader.Name == PASSWORD_UPDATED_MESSAGE)
            {
                xtrReader.Read();
                sPasswordUpdatedMessage = xtrReader.ReadString();
            }
            if (xtrReader.Name == PASSWORD_EXPIRE_MESSAGE)
            {
                xtrReader.Read();
                sPasswordExpireMessage = xtrReader.ReadString();
            }
            if (xtrReader.Name == CHANGE_PASSWORD_NOW_BUTTON)
            {
                xtrReader.Read();
                sChangePasswordNowButton = xtrReader.ReadString();
            }
            if (xtrReader.Name == CONTINUE_BUTTON)
            {
                xtrReader.Read();
                sContinueButton = xtrReader.ReadString();
            }
            if (xtrReader.Name == CLICK_HERE_TO_LOGIN_LINK)
            {
                xtrReader.Read();
                sClickHereToLoginLink = xtrReader.ReadString();
            }

            // Upload page settings, from the link text to the success message.
            if (xtrReader.Name == UPLOAD_PAGE_LINK)
            {
                xtrReader.Read();
                sUploadPageLink = xtrReader.ReadString();
            }
            if (xtrReader.Name == UPLOAD_PAGE_URL)
            {
                xtrReader.Read();
                sUploadPageUrl = xtrReader.ReadString();
            }
            if (xtrReader.Name == CLAIMS_TYPE_DROPBOX)
            {
                xtrReader.Read();
                sClaimsTypeDropBox = xtrReader.ReadString();
            }
            if (xtrReader.Name == UPLOAD_FILE_EDITBOX)
            {
                xtrReader.Read();
                sUploadFileEditBox = xtrReader.ReadString();
            }
            if (xtrReader.Name == UPLOAD_FILE_BUTTON)
            {
                xtrReader.Read();
                sUploadFileButton = xtrReader.ReadString();
            }
            if (xtrReader.Name == UPLOAD_SUCCESS_MESSAGE)
            {
                xtrReader.Read();
                sUploadSuccessMessage = xtrReader.ReadString();
            }

            // Recent-uploads link and URL.
            if (xtrReader.Name == RECENT_UPLOADS_PAGE_LINK)
            {
                xtrReader.Read();
                sRecentUploadsPageLink = xtrReader.ReadString();
            }
            if (xtrReader.Name == RECENT_UPLOADS_PAGE_URL)
            {
                xtrReader.Read();
                sRecentUploadsPageUrl = xtrReader.ReadString();
            }

            // Download and log-off settings close the list; any element name not checked above
            // leaves the reader unchanged.
            if (xtrReader.Name == DOWNLOAD_PAGE_LINK)
            {
                xtrReader.Read();
                sDownloadPageLink = xtrReader.ReadString();
            }
            if (xtrReader.Name == DOWNLOAD_PAGE_URL)
            {
                xtrReader.Read();
                sDownloadPageUrl = xtrReader.ReadString();
            }
            if (xtrReader.Name == LOGOFF_PAGE_LINK)
            {
                xtrReader.Read();
                sLogoffPageLink = xtrReader.ReadString();
            }
            if (xtrReader.Name == LOGOFF_PAGE_URL)
            {
                xtrReader.Read();
                sLogoffPageUrl = xtrReader.ReadString();
            }

        }
       
    }
}
