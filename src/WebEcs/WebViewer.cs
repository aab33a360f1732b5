/*
 * Drives a hosted web browser through a Medicaid website session. The session logs in, handles an
 * optional terms-of-use page and any password notice, then runs a claims upload, a report download
 * or a remittance download, logging each step through main. Each page load raises
 * DocumentCompleted, and every stage handler detaches itself and attaches the handler for the page
 * its action leads to, so the session moves forward as a chain of page loads. Steps that must wait
 * on file dialogs run on three worker threads. These share state with the form through fields on
 * main (file lists, current file name and link, counters) and come back into the form by pressing
 * its small buttons by name. The run ends in LogOutFromWebsite, which navigates to the logoff page
 * and disposes the form.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace WebEcs
{
	public class WebViewer : System.Windows.Forms.Form
	{
		/// <summary>
		/// Not created here: the constructor takes it from main.webDriver, so the driver and this
		/// form act on one browser instance.
		/// </summary>
		private System.Windows.Forms.WebBrowser webBrowser;
		private System.Windows.Forms.Button uploadClaimsButton;

		/// <summary>
		/// Shared with the worker threads, which read and write its fields (file lists, current
		/// file name and link, counters) while this form's handlers run on the UI thread.
		/// </summary>
		private MedicaidNjMain main;
		private System.Windows.Forms.Button downloadReportButton;
		private System.Windows.Forms.Button downloadRemitButton;
        private System.Windows.Forms.Button exitButton;

		/// <summary>
		/// Full path of the last file put into an upload edit box by UploadEcsClaimFiles; only that
		/// method reads it.
		/// </summary>
		private string sPostUploadFile = "";

		/// <summary>
		/// Built once with the form. A Thread can be started only once, so each of the upload,
		/// report and remittance runs can happen once per WebViewer instance, and a second Start
		/// throws ThreadStateException. Each thread receives main as its argument because the
		/// target methods are static.
		/// </summary>
		private Thread tAutoUploadEcsClaims = new Thread(new ParameterizedThreadStart(AutoUploadEcsClaims));
		private Thread tAutoDownloadEcsReport = new Thread(new ParameterizedThreadStart(AutoDownloadEcsReport));
		private Thread tAutoDownloadRemittance = new Thread(new ParameterizedThreadStart(AutoDownloadRemittance));

		public WebViewer(MedicaidNjMain mainIn)
		{
			main = mainIn;
			// Must come before InitializeComponent, which sets layout properties on webBrowser but
			// never creates it; with the order reversed that method would dereference null.
			webBrowser = main.webDriver.GetWebBrowser();

			InitializeComponent();

			// Suppressing script errors keeps script error dialogs from stalling the automated
			// chain of page loads.
			webBrowser.ScriptErrorsSuppressed = true;
			webBrowser.Visible = true;

			// These buttons are the entry points the worker threads reach. Their Text values
			// UploadClaims, DownloadReport, DownloadRemit and Exit, and the form Text WebViewer,
			// match the names passed to AutomateDialogButtonEx, so renaming either side breaks the
			// link.
			uploadClaimsButton.Click += new EventHandler(uploadClaimsButton_Click);
            downloadReportButton.Click += new EventHandler(downloadReportButton_Click);
            downloadRemitButton.Click += new EventHandler(downloadRemitButton_Click);
            exitButton.Click += new EventHandler(exitButton_Click);
			
			// Clears files left from earlier runs before any download can start, so the download
			// directory holds only files from this session.
			EmptyDownloadFolder();

			// Attached before navigating so the first page load is caught; the chain of stage
			// handlers starts here.
			webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_MainPage);
			NavigateToWebsite();
		}

		/* Forms UI Events
		 * 
		 */
		private void uploadClaimsButton_Click(object sender, EventArgs e)
		{
            // Runs when the upload worker presses this button; it only clicks the site's send
            // button.
            UploadEcsClaimFile();
		}

		private void downloadReportButton_Click(object sender, EventArgs e)
		{
            // Pressed by the report worker once per link, after the worker has stored that link
            // and file name in main.
            DownloadNextEcsReportFile();
		}

        private void downloadRemitButton_Click(object sender, EventArgs e)
        {
            // Pressed by the remittance worker once per hashtable key, after the worker has stored
            // the key as the current file name.
            DownloadNextRemittanceFile();
        }

        private void exitButton_Click(object sender, EventArgs e)
        {
            // Pressed by either download worker after its loop ends.
            LogOutFromWebsite();
        }

		/* Web Browser Document Complete
		 * 
		 */
		void webBrowser_DocumentCompleted_MainPage(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			// DocumentCompleted can fire more than once per navigation, for example once per
			// frame. So each handler tests the page and stays attached when the test fails,
			// waiting for the next load.
			if (this.CheckForTermsOfUse() == true)
			{
                // Removing a fresh delegate for the same method on this instance detaches the one
                // added earlier, because delegates compare by target and method. The next handler
                // is attached after the action, which is still in time for the load that action
                // triggers.
                webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_MainPage);
                this.HandleTermsOfUse();
                webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_TermsOfUse);
			}
			else
			{
				// With no terms page the login page is assumed. NavigatedToWebsite rejects only
				// the 'URL could not be retrieved' page, and on that page this handler remains
				// attached.
				if (this.NavigatedToWebsite() == true)
				{
                    webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_MainPage);
					this.LoginToWebsite();
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_LoginPage);
				}
			}
		}

		/* Web Browser Document Complete
		 * 
		 */
		void webBrowser_DocumentCompleted_TermsOfUse(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
            webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_TermsOfUse);
            // This load is the result of the terms form submitted by HandleTermsOfUse; from it the
            // login page link is followed.
            main.webDriver.ClickExactLink(main.webScript.sLoginPageLink);
            webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_LoginLink);
		}

		/* Web Browser Document Complete
		 * 
		 */
		void webBrowser_DocumentCompleted_LoginLink(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			if (this.NavigatedToWebsite() == true)
			{
                webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_LoginLink);
				this.LoginToWebsite();
                webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_LoginPage);
			}
		}

		/* Web Browser Document Complete
		 * 
		 */
		void webBrowser_DocumentCompleted_LoginPage(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			// Runs on the page returned after the credentials are submitted. A failed login logs
			// out, which also disposes the form and ends the session.
			if (this.LoggedInToWebsite() == true)
			{
                webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_LoginPage);

				// The message checks run in order: password change first, then expiry, then the
				// transmit mode. Only the first match runs, and with no mode set the session logs out.
				if (main.webDriver.CheckPageForMessage(main.webScript.sPasswordChangeMessage) == true)
				{
					main.WriteActivityFile("Password change requested");
					main.WriteCaptureFile("Password change requested", 0);

					this.ChangePassword();
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_ChangePassword);
				}
				else if (main.webDriver.CheckPageForMessage(main.webScript.sPasswordExpireMessage) == true)
				{
					main.WriteActivityFile("Password will expire");
					main.WriteCaptureFile("Password will expire", 0);

					this.PasswordExpire();
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_HomePage);
				}
				else if (main.CheckIfDoingUpload(main.sTransmitMode) == true)
				{
					NavigateToUploadPage();
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_UploadPage);
				}
				else if (main.CheckIfDoingDownload(main.sTransmitMode) == true)
				{
					NavigateToRecentUploadsPage();
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_RecentUploadsPage);
				}
				else if (main.CheckIfDoingRemittance(main.sTransmitMode) == true)
				{
					this.NavigateToDownloadPage();
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_DownloadPage);
				}
				else
				{
					LogOutFromWebsite();
				}
			}
			else
			{
                LogOutFromWebsite();
            }
		}

		/* Web Browser Document Complete
		 * 
		 */
		void webBrowser_DocumentCompleted_ChangePassword(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			// Stays attached until the confirmation message appears. On success the stored
			// password is replaced, so the next LoginToWebsite on the returned login page submits
			// the new one.
			if (this.PasswordChanged() == true)
			{
				main.sPassword = main.sNewPassword;

                webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_ChangePassword);

                main.webDriver.ClickExactLink(main.webScript.sClickHereToLoginLink);
                webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_LoginPage);
			}
		}

		/* Web Browser Document Complete
		 * 
		 */
		void webBrowser_DocumentCompleted_HomePage(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
            // Reached only after PasswordExpire navigates to the home page URL. It detaches with
            // no page check and picks the transmit mode in the same order as the login handler.
            webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_HomePage);

			if (main.CheckIfDoingUpload(main.sTransmitMode) == true)
			{
				NavigateToUploadPage();
                webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_UploadPage);
			}
			else if (main.CheckIfDoingDownload(main.sTransmitMode) == true)
			{
				NavigateToRecentUploadsPage();
                webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_RecentUploadsPage);
			}
			else if (main.CheckIfDoingRemittance(main.sTransmitMode) == true)
			{
				this.NavigateToDownloadPage();
                webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_DownloadPage);
			}
            else
            {
                LogOutFromWebsite();
            }
		}

		/* Web Browser Document Complete
		 * 
		 */
		void webBrowser_DocumentCompleted_UploadPage(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
            if (this.NavigatedToUploadPage() == true)
            {
                webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_UploadPage);

                // True means the edit boxes were filled and the upload worker started; the
                // UploadFile handler then waits for the page that the worker's send-button press
                // produces. False moves straight on to the download stages.
                if (this.UploadEcsClaimFiles() == true)
                {
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_UploadFile);
                }
                else
                {
                    if (main.CheckIfDoingDownload(main.sTransmitMode) == true)
                    {
                        NavigateToRecentUploadsPage();
                        webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_RecentUploadsPage);
                    }
                    else if (main.CheckIfDoingRemittance(main.sTransmitMode) == true)
                    {
                        this.NavigateToDownloadPage();
                        webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_DownloadPage);
                    }
                    else
                    {
                        LogOutFromWebsite();
                    }
                }
            }
		}

		/* Web Browser Document Complete
		 * 
		 */
		void webBrowser_DocumentCompleted_UploadFile(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			if (this.NavigatedToUploadPage() == true)
			{
                webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_UploadFile);

                // The result is not consulted. Files are deleted only when the success message is
                // present, but the chain moves on either way.
                this.UploadedEcsClaimFile();

				if (main.CheckIfDoingDownload(main.sTransmitMode) == true)
				{
					NavigateToRecentUploadsPage();
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_RecentUploadsPage);
				}
				else if (main.CheckIfDoingRemittance(main.sTransmitMode) == true)
				{
					this.NavigateToDownloadPage();
                    webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_DownloadPage);
				}
                else 
                {
                    LogOutFromWebsite();
                }
			}
		}

		/* Web Browser Document Complete
		 * 
		 */
		void webBrowser_DocumentCompleted_RecentUploadsPage(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			if (this.NavigatedToDownloadPage() == true)
			{
                webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_RecentUploadsPage);

				// GetEcsReportFileList logs out and disposes the form when the list is empty, and then
				// no download worker is started.
				this.GetEcsReportFileList();
				if (this.IsDisposed == false)
				{
					this.DownloadEcsReportFiles();
				}
			}
		}

		/* Web Browser Document Complete
		 * 
		 */
		void webBrowser_DocumentCompleted_DownloadPage(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			if (this.NavigatedToDownloadPage() == true)
			{
                webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_DownloadPage);

				// An empty remittance list also logs out and disposes the form, which the
				// IsDisposed check detects before any worker is started.
				this.GetRemittanceFileList();
				if (this.IsDisposed == false)
				{
					this.DownloadRemittanceFiles();
				}
			}
		}

		/* Method navigates to the NJMMIS web site, some web sites require a three step form login
		 * 
		 */
		public void NavigateToWebsite()
		{
			// Declared outside the try so the catch message can name the URL; it stays empty if
			// reading the script field itself throws.
			string sUrlName = "";

			try			
			{
				sUrlName = main.webScript.sLoginPageUrl;

				main.WriteActivityFile("Navigating to URL " + main.webScript.sLoginPageUrl);
				main.WriteCaptureFile("Navigating to URL " + main.webScript.sLoginPageUrl, 0);

				main.webDriver.NavigateToUrl(main.webScript.sLoginPageUrl);
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot access " + "'" + sUrlName + "' ", exc);
			}
		}

		/* Ensure the server access didn't have URL could not be retrieved 
		 * 
		 */
		public bool NavigatedToWebsite()
		{
			// Returns true whenever the error page text is absent, so true means some page loaded,
			// not that the login page is shown.
			return this.CheckForUrlNotRetrievedError(main.webScript.sLoginPageUrl);
		}

		public bool CheckForTermsOfUse()
		{
			// Detection is by exact page text rather than URL. If the site's wording changes this
			// returns false, and the flow treats the page as the login page.
			if (main.webDriver.CheckPageForMessage("NJMMIS Terms of Use and Licensing Agreement(s)") == true)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Ticks the acceptance box and submits; the submission's page load goes to the TermsOfUse
		/// handler. Always returns true, and the caller ignores the result.
		/// </summary>
		public bool HandleTermsOfUse()
		{
			main.webDriver.ClickCheckbox(main.webScript.sTermsOfUseCheckBox);
			main.webDriver.SubmitFormByName(main.webScript.sTermsOfUseForm);

			return true;
		}

		/* Navigates from the NJMMIS login page to the site home page 
		 * 
		 */
		public void LoginToWebsite()
		{
			try
			{
				string sUrlName = main.webDriver.GetLocationName();
				main.WriteCaptureFile("Navigated to " + sUrlName, 0);

				main.WriteActivityFile("Logging in to Medicaid NJ website");

				main.WriteCaptureFile("Setting username edit box '" + main.webScript.sUsernameEditBox +
									"' with login '" + main.sUsername + "'", 0);
				// The capture file records the username, but for the password only the box name is
				// logged, never the value.
				main.webDriver.ClickAndSetEditBox(main.webScript.sUsernameEditBox, main.sUsername);

				main.WriteCaptureFile("Setting password edit box '" + main.webScript.sPasswordEditBox + "'", 0);
				main.webDriver.ClickAndSetEditBox(main.webScript.sPasswordEditBox, main.sPassword);

				main.WriteCaptureFile("Clicking button '" + main.webScript.sSubmitButton + "' to login to website", 0);
				// Clicking submit starts the navigation that the LoginPage handler examines.
				// Exceptions are only logged, leaving that handler attached to judge whatever page
				// loads.
				main.webDriver.ClickButton(main.webScript.sSubmitButton);
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot login to website", exc);
			}
		}

		/* Checks the page shown after login for login errors 
		 * 
		 */
		public bool LoggedInToWebsite()
		{
			try
			{
				string sUrlName = main.webDriver.GetLocationName();
				main.WriteCaptureFile("Page after login " + sUrlName, 0);

				// The four known failure texts are checked in order and the first match decides;
				// each one writes USER_LOGIN_ERROR with its own message. A page that shows none of
				// them counts as a successful login.
				if (main.webDriver.CheckPageForError(main.webScript.sLoginFailedMessage) == true)
				{
					main.WriteActivityFile("Login was unsuccessful, login name and/or password is invalid");
					main.WriteCaptureFile("Login was unsuccessful, login name and/or password is invalid", 0);

					main.WriteErrorFile("Login was unsuccessful, login name and/or password is invalid", main.USER_LOGIN_ERROR);

					return false;
				}
				else if (main.webDriver.CheckPageForError(main.webScript.sAccountDisabledMessage) == true)
				{
					main.WriteActivityFile("Login was unsuccessful, account is disabled");
					main.WriteCaptureFile("Login was unsuccessful, account is disabled", 0);

					main.WriteErrorFile("Login was unsuccessful, account is disabled", main.USER_LOGIN_ERROR);

					return false;
				}
				else if (main.webDriver.CheckPageForError(main.webScript.sUsernameRequiredMessage) == true)
				{
					main.WriteActivityFile("Login was unsuccessful, username required and not set");
					main.WriteCaptureFile("Login was unsuccessful, username required and not set", 0);

					main.WriteErrorFile("Login was unsuccessful, username required and not set", main.USER_LOGIN_ERROR);

					return false;
				}
				else if (main.webDriver.CheckPageForError(main.webScript.sPasswordRequiredMessage) == true)
				{
					main.WriteActivityFile("Login was unsuccessful, password required and not set");
					main.WriteCaptureFile("Login was unsuccessful, password required and not set", 0);

					main.WriteErrorFile("Login was unsuccessful, password required and not set", main.USER_LOGIN_ERROR);

					return false;
				}

				main.WriteActivityFile("Login was successful, loaded home page");
				main.WriteCaptureFile("Login was successful, loaded home page", 0);

				return true;
			}
			catch (Exception exc)
			{
				// An exception counts as a failed login, so the caller logs out.
				main.WriteExceptionError("Cannot login to website", exc);
				return false;
			}
		}

		/* Navigates from the NJMMIS login page requesting to change the login password
		 * 
		 */
		public void ChangePassword()
		{
			try
			{
				string sUrlName = main.webDriver.GetLocationName();
				main.WriteCaptureFile("Navigated to " + sUrlName, 0);

				main.WriteActivityFile("Logging in to Medicaid NJ website");

				main.WriteCaptureFile("Setting current password edit box '" + main.webScript.sPasswordCurrentEditBox + "'", 0);
				// The current box gets main.sPassword, and both the new and confirm boxes get
				// main.sNewPassword, so those two always match.
				main.webDriver.SetEditBoxValue(main.webScript.sPasswordCurrentEditBox, main.sPassword);

				main.WriteCaptureFile("Setting new password edit box '" + main.webScript.sPasswordNewEditBox + "'", 0);
				main.webDriver.SetEditBoxValue(main.webScript.sPasswordNewEditBox, main.sNewPassword);

				main.WriteCaptureFile("Setting confirm password edit box '" + main.webScript.sPasswordConfirmEditBox + "'", 0);
				main.webDriver.SetEditBoxValue(main.webScript.sPasswordConfirmEditBox, main.sNewPassword);

				main.WriteCaptureFile("Clicking button '" + main.webScript.sSubmitButton + 
									  "' to submit new password to website", 0);
				main.webDriver.ClickButton(main.webScript.sSubmitButton);
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot change password to website", exc);
			}
		}

		/* Navigates from the NJMMIS password expire page to the site home page 
		 * 
		 */
		public void PasswordExpire()
		{
			try
			{
				string sUrlName = main.webDriver.GetLocationName();
				main.WriteCaptureFile("Navigated to " + sUrlName, 0);

				main.WriteActivityFile("Logging in to Medicaid NJ website");

				main.WriteCaptureFile("Continue to website home page", 0);

				// Navigating straight to the home page URL passes over the expiry notice; the
				// HomePage handler takes the next load.
				main.webDriver.NavigateToUrl(main.webScript.sHomePageUrl);
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot continue to website", exc);
			}
		}

		/* Checks whether the NJMMIS change password page reports the password as updated 
		 * 
		 */
		public bool PasswordChanged()
		{
			try
			{
				string sUrlName = main.webDriver.GetLocationName();
				main.WriteCaptureFile("Page after login " + sUrlName, 0);

				// Success is recognized only by the updated-password message. On success
				// WriteStatusFile reports the new password under WEB_ECS_PASSWORD_CHANGE, and any
				// other page is logged as a failed change.
				if (main.webDriver.CheckPageForMessage(main.webScript.sPasswordUpdatedMessage) == true)
				{
					main.WriteActivityFile("Password change was successful");
					main.WriteCaptureFile("Password change was successful", 0);
					main.WriteStatusFile(main.WEB_ECS_PASSWORD_CHANGE, main.sNewPassword);

					return true;
				}
				else
				{
					main.WriteActivityFile("Password change was unsuccessful");
					main.WriteCaptureFile("Password change was unsuccessful", 0);

					main.WriteErrorFile("Password change was unsuccessful", main.USER_LOGIN_ERROR);

					return false;
				}
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot login to website", exc);
				return false;
			}
		}

		/* Navigate from website page to the upload file page
		 * 
		 */
		public void NavigateToUploadPage()
		{
			try
			{
				main.WriteActivityFile("Navigating to file upload page '" + main.webScript.sUploadPageUrl + "'");
				main.WriteCaptureFile("Navigating to file upload page '" + main.webScript.sUploadPageUrl + "'", 0);

				// Navigation follows the page link through ClickLink; here the URL field is used
				// only in log and error text.
				main.webDriver.ClickLink(main.webScript.sUploadPageLink);
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot navigate to " + "'" + main.webScript.sUploadPageUrl + "' ", exc);
			}
		}

		/* Ensure site navigated to the upload file page
		 * 
		 */
		public bool NavigatedToUploadPage()
		{
			try
			{
				return true;
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot navigate to " + "'" + main.webScript.sUploadPageUrl + "' ", exc);
				return false;
			}
		}

		/* Navigate from website page to the recent uploads page
		 * 
		 */
		public void NavigateToRecentUploadsPage()
		{
			try
			{
				main.WriteActivityFile("Navigating to recent uploads page '" + main.webScript.sRecentUploadsPageUrl + "'");
				main.WriteCaptureFile("Navigating to recent uploads page '" + main.webScript.sRecentUploadsPageUrl + "'", 0);

				main.webDriver.ClickLink(main.webScript.sRecentUploadsPageLink);
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot navigate to " + "'" + main.webScript.sRecentUploadsPageUrl + "' ", exc);
			}
		}

		/* Ensure site navigated to the recent uploadsfile page
		 * 
		 */
		public bool NavigatedToRecentUploadsPage()
		{
			try
			{
				main.WriteCaptureFile("Requesting Reports ready for download", 0);

				return true;
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot navigate to " + "'" + main.webScript.sRecentUploadsPageUrl + "' ", exc);

				return false;
			}
		}

		/* Navigate from website page to the download file page
		 * 
		 */
		public void NavigateToDownloadPage()
		{
			try
			{
				main.WriteActivityFile("Navigating to file download page '" + main.webScript.sDownloadPageUrl + "'");
				main.WriteCaptureFile("Navigating to file download page '" + main.webScript.sDownloadPageUrl + "'", 0);

				main.webDriver.ClickLink(main.webScript.sDownloadPageLink);
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot navigate to " + "'" + main.webScript.sDownloadPageUrl + "' ", exc);
			}
		}

		/* Ensure site navigated to the download file page
		 * 
		 */
		public bool NavigatedToDownloadPage()
		{
			try
			{
				main.WriteCaptureFile("Requesting Reports ready for download", 0);

				return true;
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot navigate to " + "'" + main.webScript.sDownloadPageUrl + "' ", exc);

				return false;
			}
		}

		/* Method sets upload file(s) in a post and uploads file(s) via the site's web interface
		 * 
		 */
		public bool UploadEcsClaimFiles()
		{
			try
			{
				main.WriteCaptureFile("Uploading Claims in Production Mode", 0);

				// The claim type is fixed to Professional. A failure here returns false before any
				// file is touched, and the caller then moves on to the download stages.
				main.webDriver.SetDropBoxValue(main.webScript.sClaimsTypeDropBox, "Professional");
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Could not set selection box for upload", exc);
				return false;
			}

			try
			{
				DirectoryInfo uploadDir = new DirectoryInfo(main.webScript.sUploadDirectory);
				FileInfo[] uploadFiles = uploadDir.GetFiles("*.*");

				// The counter limits one post to the first five listed files. Example: with seven
				// files, files 1 to 5 fill edit boxes sUploadFileEditBox + 1 through + 5, and
				// files 6 and 7 stay in the directory for a later run.
				int i = 0;
				foreach (FileInfo uploadFile in uploadFiles)
				{
					i++;

					if (i > 5)
					{
						break;
					}

					// sPostUploadFile keeps only the last file set. The success messages name each
					// file from the directory listing instead.
					sPostUploadFile = uploadFile.FullName;

					main.WriteActivityFile("Attempting to upload file '" + sPostUploadFile + "'");
					main.WriteCaptureFile("Attempting to upload file '" + sPostUploadFile + "'", 0);

					// The AutoFileUpload helper is created before the edit box is clicked, so it
					// is ready when the file dialog opens. It then waits up to 30 seconds.
					AutoDialog.AutoFileUpload af = new AutoDialog.AutoFileUpload(main, main.ieDriver, sPostUploadFile);

					main.WriteCaptureFile("Setting edit box '" + main.webScript.sUploadFileEditBox + 
										i + "' with upload file '" + sPostUploadFile + "'", 0);
					// The edit box name is the script's base name with the 1-based counter
					// appended, so the page needs numbered boxes up to five.
					main.webDriver.ClickAndSetEditBox(main.webScript.sUploadFileEditBox + i, sPostUploadFile);

					af.WaitForFileUpload(30);
				}

                // Started after all boxes are set, even when the directory was empty and no box
                // was filled. The worker then presses UploadClaims, whose handler clicks the send
                // button. A second Start on this form throws, and the catch turns that into a
                // false result.
                this.tAutoUploadEcsClaims.Start(main);

				return true;
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Could not upload file via post", exc);

				return false;
			}
		}

		public bool UploadEcsClaimFile()
		{
			try
			{
				main.WriteCaptureFile("Clicking send button '" + main.webScript.sUploadFileButton +
					"' to upload file", 0);
				// Runs on the UI thread through the UploadClaims button; the page load that
				// follows reaches the UploadFile handler.
				main.webDriver.ClickButton(main.webScript.sUploadFileButton);

				return true;
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Could not upload file via post", exc);

				return false;
			}
		}

		public bool UploadedEcsClaimFile()
		{
			try
			{
				// Lists the directory again and takes the first five entries, the same way
				// UploadEcsClaimFiles does. Files are counted in iViewerFilesUploaded and deleted
				// only when the site shows the success message.
				if (main.webDriver.CheckPageForMessage(main.webScript.sUploadSuccessMessage) == true)
				{
					DirectoryInfo uploadDir = new DirectoryInfo(main.webScript.sUploadDirectory);
					FileInfo[] uploadFiles = uploadDir.GetFiles("*.*");

					int i = 0;
					foreach (FileInfo uploadFile in uploadFiles)
					{
						i++;

						if (i > 5)
						{
							break;
						}

						main.WriteActivityFile("File '" + uploadFile.FullName + "' was successfully uploaded");
						main.WriteCaptureFile("File '" + uploadFile.FullName + "' was successfully uploaded", 0);

						main.iViewerFilesUploaded++;

						main.WriteActivityFile("Deleting '" + uploadFile.FullName + "' from Norrimex upload folder");
						main.WriteCaptureFile("Deleting '" + uploadFile.FullName + "' from Norrimex upload folder", 0);
						// Removing each uploaded file keeps the next run's first-five selection
						// from posting it again.
						uploadFile.Delete();
					}

					return true;
				}
				else
				{
					main.WriteCaptureFile("File upload may not have been successful", 0);

					return false;
				}
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Could not upload file via post", exc);

				return false;
			}
		}

		/// <summary>
		/// Entry point for tAutoUploadEcsClaims. main arrives as object because
		/// ParameterizedThreadStart passes a single object argument.
		/// </summary>
		public static void AutoUploadEcsClaims(object oObject)
		{
			MedicaidNjMain main = (MedicaidNjMain)oObject;

			AutoDialog ad = new AutoDialog(main, null);

			// Runs off the UI thread, so this pause does not block page loads. After it the worker
			// presses UploadClaims on the form named WebViewer.
			Thread.Sleep(2000);

			ad.AutomateDialogButtonEx("WebViewer", "UploadClaims");
		}

		public void EmptyDownloadFolder()
		{
			// The directory must exist when the form is built: the listing sits outside the try,
			// so its exception reaches the constructor. Inside the try, the first failed delete
			// stops the loop and leaves the later files in place.
			DirectoryInfo downloadDir = new DirectoryInfo(main.webScript.sDownloadDirectory);
			FileInfo[] downloadFiles = downloadDir.GetFiles("*.*");

			try
			{
				main.WriteCaptureFile("Emptying download directory of previously downloaded files", 0);
				foreach (FileInfo downloadFile in downloadFiles)
				{
					downloadFile.Delete();
				}
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Could not empty download folder", exc);
			}
		}

		public void GetEcsReportFileList()
		{
			try
			{
				ArrayList alFilenamePosition = new ArrayList();
				// Builds alFilenamePosition from the configured from and thru dates, then the
				// driver fills main.alViewerFileList with links for the listed file types. An
				// empty result logs out and disposes the form, which the caller detects with
				// IsDisposed.
				main.GenerateDownloadDateRange(main.sDownloadFrom, main.sDownloadThru, alFilenamePosition, 3);
				main.webDriver.GetFileNamesAndLinksHref(main.alFileTypes, alFilenamePosition, main.alViewerFileList);

				if (main.alViewerFileList.Count == 0)
				{
					this.LogOutFromWebsite();
				}
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Could not generate list of files to download", exc);
			}
		}

        public void GetRemittanceFileList()
        {
            try
            {
                ArrayList alFilenamePosition = new ArrayList();
                main.GenerateDownloadDateRange(main.sDownloadFrom, main.sDownloadThru, alFilenamePosition, 3);
                // Fills main.htViewerFileList instead; the remittance worker uses its keys as link
                // texts. The string argument is passed to the driver as given.
                main.webDriver.GetFileNamesAndLinksWithoutFilter(main.alFileTypes, alFilenamePosition, "277", main.htViewerFileList);

                if (main.htViewerFileList.Count == 0)
                {
                    this.LogOutFromWebsite();
                }
            }
            catch (Exception exc)
            {
                main.WriteExceptionError("Could not generate list of files to download", exc);
            }
        }

		/* Method begins looping through the links of recently uploaded files and attempts to download each file.
		 * 
		 */
		public void DownloadEcsReportFiles()
		{
			try
			{
				// Resets the shared counter before the worker starts, because the worker
				// increments it from its own thread.
				main.iViewerFilesDownloaded = 0;
				main.WriteCaptureFile("Begin looping through report file links for downloading", 0);

				tAutoDownloadEcsReport.Start(main);
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot complete file download", exc);
			}
		}

		/* Method navigates to the link of the current report file
		 * 
		 */
		private void DownloadNextEcsReportFile()
		{
			// Reads the link the worker stored in main.sViewerFileLink just before pressing
			// DownloadReport. The handler is attached before navigating so it sees the load that
			// follows.
			main.WriteActivityFile("Navigating to: '" + main.sViewerFileLink + "'");
			main.WriteCaptureFile("Navigating to: '" + main.sViewerFileLink + "'", 0);

            webBrowser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_DownloadNextFile);

			main.webDriver.NavigateToUrl(main.sViewerFileLink);
        }

        void webBrowser_DocumentCompleted_DownloadNextFile(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
			string sLocationUrl = main.webDriver.GetLocationUrl();
			main.WriteActivityFile("Navigated to: '" + sLocationUrl + "'");
			main.WriteCaptureFile("Navigated to: '" + sLocationUrl + "'", 0);

			// A load whose URL does not contain the file name leaves the handler attached; the
			// comparison ignores case. Example: a name RPT01.TXT matches a location containing
			// rpt01.txt.
			if (sLocationUrl.ToUpper().IndexOf(main.sViewerFileName.ToUpper()) >= 0)
			{
                webBrowser.DocumentCompleted -= new WebBrowserDocumentCompletedEventHandler(webBrowser_DocumentCompleted_DownloadNextFile);

				// The directory string is joined directly to the name, so sDownloadDirectory needs
				// its trailing separator.
				string sSaveFile = main.webScript.sDownloadDirectory + main.sViewerFileName;

				// Saves the loaded document as text under that path, then GoBack returns to the
				// list page. The handler is already detached, so the load caused by going back
				// starts no further step here.
				main.webDriver.CreateTextFileFromDocument(sSaveFile);

				sLocationUrl = main.webDriver.GetLocationUrl();
				main.WriteActivityFile("Downloaded From: '" + sLocationUrl + "'");
				main.WriteCaptureFile("Downloaded From: '" + sLocationUrl + "'", 0);
				
				try
				{
					main.WriteActivityFile("Returning back to download page");
					main.WriteCaptureFile("Returning back to download page", 0);
					main.webDriver.GoBack();
				}
				catch (Exception exc)
				{
					main.WriteExceptionError("Could not return to download page", exc);
				}
			}
        }

		/// <summary>
		/// Entry point for tAutoDownloadEcsReport. It walks main.alViewerFileList and, for each
		/// link, triggers the UI-thread download through the DownloadReport button.
		/// </summary>
		public static void AutoDownloadEcsReport(object oObject)
		{
			MedicaidNjMain main = (MedicaidNjMain)oObject;

			AutoDialog ad = new AutoDialog(main, null);

			main.WriteCaptureFile("Begin looping through report file links for downloading", 0);

			foreach (string sReportFileLink in main.alViewerFileList)
			{
				// These shared fields are written here on the worker thread and read by the
				// UI-thread handlers that the button press triggers, so they must be set before
				// the press.
				main.sViewerFileLink = sReportFileLink;

				// The file name is the text after the last '='. Example: a link ending in
				// 'file=RPT01.txt' gives 'RPT01.txt'. A link with no '=' gives -1 + 1 = 0, so the
				// whole link becomes the name.
				int iPosition = sReportFileLink.LastIndexOf("=");

				main.sViewerFileName = sReportFileLink.Substring(iPosition + 1);

				ad.AutomateDialogButtonEx("WebViewer", "DownloadReport");

				Thread.Sleep(2000);

				// Two seconds after the press, an AutoFileDownload is built for the directory and
				// name and its FileDownloaded flag is read. Only a reported download raises the
				// counter; a miss moves on to the next link with no retry.
				AutoDialog.AutoFileDownload af = new AutoDialog.AutoFileDownload(
					main, main.webScript.sDownloadDirectory, main.sViewerFileName);

				if (af.FileDownloaded == true)
				{
					main.WriteActivityFile("ECS report file '" + main.sViewerFileName + "' downloaded");
					main.iViewerFilesDownloaded++;
					main.WriteCaptureFile("" + main.iViewerFilesDownloaded + " Files have now been downloaded", 0);
					Thread.Sleep(2000);
				}
			}

			// After the last entry, pressing Exit logs out and disposes the form. This happens
			// even when no file was downloaded.
			ad.AutomateDialogButtonEx("WebViewer", "Exit");
		}

		/* Method begins looping through the links of remittance files and attempts to download each file.
		 * 
		 */
		public void DownloadRemittanceFiles()
		{
			try
			{
				main.iViewerFilesDownloaded = 0;
				main.WriteCaptureFile("Begin looping through report file links for downloading", 0);

				tAutoDownloadRemittance.Start(main);
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot complete file download", exc);
			}
		}
        
        private void DownloadNextRemittanceFile()
        {
            main.WriteActivityFile("Attempting to download report file '" + main.sViewerFileName + "'");
            main.WriteCaptureFile("Attempting to download report file '" + main.sViewerFileName + "'", 0);

            // Clicks the link whose text exactly equals the stored file name, so the hashtable
            // keys must match the page's link text.
            main.webDriver.ClickExactLink(main.sViewerFileName);
        }

		/* Method begins looping through the links of remittance files and attempts to download each file.
		 * 
		 */
		public static void AutoDownloadRemittance(object oObject)
		{
			MedicaidNjMain main = (MedicaidNjMain)oObject;

			AutoDialog ad = new AutoDialog(main, null);

			main.WriteCaptureFile("Begin looping through report file links for downloading", 0);

			// Hashtable enumeration order is unspecified, so remittance files are fetched in no
			// set order. Only the keys are used here; the values are not read.
			foreach (DictionaryEntry deRemit in main.htViewerFileList)
			{
				string sDownloadFile = deRemit.Key.ToString();

				main.sViewerFileName = sDownloadFile;

				ad.AutomateDialogButtonEx("WebViewer", "DownloadRemit");

				Thread.Sleep(2000);

				AutoDialog.AutoFileDownload af = new AutoDialog.AutoFileDownload(
					main, main.webScript.sDownloadDirectory, sDownloadFile);

				if (af.FileDownloaded == true)
				{
					main.WriteActivityFile("ECS report file '" + sDownloadFile + "' downloaded");
					main.iViewerFilesDownloaded++;
					main.WriteCaptureFile("" + main.iViewerFilesDownloaded + " Files have now been downloaded", 0);
					Thread.Sleep(2000);
				}
			}

			ad.AutomateDialogButtonEx("WebViewer", "Exit");
		}

		/* Navigates from the NJMMIS work page to the site logout page to log off from the site
		 * 
		 */
		public void LogOutFromWebsite()
		{
			main.WriteActivityFile("Logout from Medicaid NJ website");

			main.WriteCaptureFile("Navigate to '" + main.webScript.sLogoffPageUrl + "' to logoff from website", 0);

			// The two-second sleep blocks whichever thread calls this method, and through the Exit
			// button that is the UI thread.
			main.webDriver.NavigateToUrl(main.webScript.sLogoffPageUrl);

			Thread.Sleep(2000);

			// Callers that can continue after this call, such as the two list methods, must be
			// followed by an IsDisposed check before the form is used again.
			this.Dispose();
		}

		/* Method is used to check whether the web browser was unable to retrieve the access URL
		 * 
		 */
		public bool CheckForUrlNotRetrievedError(string sUrlAccess)
		{
			try
			{
				// Only this fixed text counts as a failure, so any other page, including other
				// error pages, returns true. The error code 3 is passed to WriteErrorFile as
				// given.
				if (main.webDriver.CheckPageForError("The requested URL could not be retrieved") == true)
				{
					main.WriteActivityFile("The URL could not be retrieved!");
					main.WriteCaptureFile("The URL could not be retrieved", 0);

					main.WriteErrorFile("Cannot access '" + sUrlAccess + "' !", 3);

					return false;
				}
				else
				{
					main.WriteActivityFile("The URL was retrieved");
					main.WriteCaptureFile("The URL was retrieved", 0);

					return true;
				}
			}
			catch (Exception exc)
			{
				main.WriteExceptionError("Cannot check URL retrieval", exc);
				return false;
			}
		}
        
		#region Windows Form Designer generated code

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			// base.Dispose also disposes the form's child controls, including the browser taken
			// from webDriver, so nothing may use that browser after the form is disposed.
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.uploadClaimsButton = new System.Windows.Forms.Button();
			this.downloadReportButton = new System.Windows.Forms.Button();
			this.downloadRemitButton = new System.Windows.Forms.Button();
			this.exitButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// webBrowser
			// 
			this.webBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser.Location = new System.Drawing.Point(0, 0);
			this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser.Name = "webBrowser";
			this.webBrowser.Size = new System.Drawing.Size(823, 602);
			this.webBrowser.TabIndex = 0;
			// 
			// uploadClaimsButton
			// 
			this.uploadClaimsButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.uploadClaimsButton.Location = new System.Drawing.Point(5, 5);
			this.uploadClaimsButton.Name = "uploadClaimsButton";
			this.uploadClaimsButton.Size = new System.Drawing.Size(10, 10);
			this.uploadClaimsButton.TabIndex = 2;
			this.uploadClaimsButton.Text = "UploadClaims";
			this.uploadClaimsButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			this.uploadClaimsButton.UseVisualStyleBackColor = true;
			// 
			// downloadReportButton
			// 
			this.downloadReportButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.downloadReportButton.Location = new System.Drawing.Point(15, 15);
			this.downloadReportButton.Name = "downloadReportButton";
			this.downloadReportButton.Size = new System.Drawing.Size(20, 20);
			this.downloadReportButton.TabIndex = 2;
			this.downloadReportButton.Text = "DownloadReport";
			this.downloadReportButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			this.downloadReportButton.UseVisualStyleBackColor = true;
			// 
			// downloadRemitButton
			// 
			this.downloadRemitButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.downloadRemitButton.Location = new System.Drawing.Point(20, 20);
			this.downloadRemitButton.Name = "downloadRemitButton";
			this.downloadRemitButton.Size = new System.Drawing.Size(25, 25);
			this.downloadRemitButton.TabIndex = 2;
			this.downloadRemitButton.Text = "DownloadRemit";
			this.downloadRemitButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			this.downloadRemitButton.UseVisualStyleBackColor = true;
			// 
			// exitButton
			// 
			this.exitButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.exitButton.Location = new System.Drawing.Point(25, 25);
			this.exitButton.Name = "exitButton";
			this.exitButton.Size = new System.Drawing.Size(30, 30);
			this.exitButton.TabIndex = 2;
			this.exitButton.Text = "Exit";
			this.exitButton.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			this.exitButton.UseVisualStyleBackColor = true;
			// 
			// WebViewer
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(823, 602);
			this.Controls.Add(this.webBrowser);
			this.Controls.Add(this.uploadClaimsButton);
			this.Controls.Add(this.downloadReportButton);
			this.Controls.Add(this.downloadRemitButton);
			this.Controls.Add(this.exitButton);
			this.Name = "WebViewer";
			this.Text = "WebViewer";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
