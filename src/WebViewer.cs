/*
 * Drives an embedded browser through a login, an optional password change, a claim-file upload and
 * a report download on a website, logging each step through the shared main object. The
 * constructor starts navigation, and each stage is a DocumentCompleted handler. Each handler
 * detaches itself, performs the next page action and attaches the handler for the page that action
 * loads, so control advances one page load at a time. The transmit mode on main picks the upload
 * branch, the download branch, or an upload followed by a download. Downloads run on a worker
 * thread that walks main's file list, storing the current name and link on main and asking a
 * dialog helper to press buttons on the window titled WebViewer, whose click handlers perform the
 * page actions.
 */
namespace WebEcs
{
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using mshtml;

    public class WebViewer : Form
    {
        /// <summary>
        /// Shared state and services: the browser driver, page script settings, credentials,
        /// transmit mode, file lists, counters and the log writers. The static worker methods reach
        /// the same object through their thread argument, not through this field.
        /// </summary>
        private VermontMedicaidAccess main;

        /// <summary>
        /// Error codes passed to WriteErrorFile with a message; this class itself passes
        /// URL_ACCESS_ERROR, PAGE_LOAD_ERROR and USER_LOGIN_ERROR.
        /// </summary>
        public const int UNDEFINED_ERROR = 0;
        public const int OS_VERSION_ERROR = 1;
        public const int IE_VERSION_ERROR = 2;
        public const int URL_ACCESS_ERROR = 3;
        public const int PAGE_LOAD_ERROR = 4;
        public const int USER_LOGIN_ERROR = 5;
        public const int WEBSITE_ERROR = 6;
        public const int TRANSFER_ERROR = 7;
        public const int INSTALL_ERROR = 8;
        public const int EXCEPTION_ERROR = 9;
        public const int USER_ABORT_ERROR = 10;

        /// <summary>
        /// Key under which a successful password change records the new password in the status
        /// file.
        /// </summary>
        private const string WEB_ECS_PASSWORD_CHANGE = "PasswordChange";

        private IContainer components;
        /// <summary>
        /// URL picked by NavigateToWebsite and used in error text. It is assigned only after
        /// NavigateToUrl returns, so if navigation throws, the message still shows the earlier
        /// value, which is the empty string on the first attempt.
        /// </summary>
        private string sUrlAccess;
        private Button uploadButton;
        private Button downloadButton;
        private Button exitButton;
        /// <summary>
        /// Full path of the file being entered into an upload edit box; after the upload loop it
        /// holds the last file entered.
        /// </summary>
        private string sPostUploadFile;
        /// <summary>
        /// Created once in the constructor and started by DownloadFiles. A Thread can be started
        /// only once, so a second DownloadFiles call on the same form throws ThreadStateException.
        /// </summary>
        private Thread tAutoDownload;
        /// <summary>
        /// The browser comes from main.webDriver rather than being created here; this form docks it
        /// and listens to its DocumentCompleted event.
        /// </summary>
        private WebBrowser webBrowser;

        public WebViewer(VermontMedicaidAccess mainIn)
        {
            sUrlAccess = "";
            sPostUploadFile = "";
            // Runs AutoDownload with main as its argument once DownloadFiles starts it.
            tAutoDownload = new Thread(AutoDownload);

            main = mainIn;
            // Must be assigned before InitializeComponent, which sets Dock, Size and other
            // properties on webBrowser and would throw on a null reference otherwise.
            webBrowser = main.webDriver.GetWebBrowser();

            InitializeComponent();
            webBrowser.Visible = true;

            // These handlers are what the worker threads reach when the dialog helper presses the
            // Upload, Download or Exit caption.
            uploadButton.Click += uploadButton_Click;
            downloadButton.Click += downloadButton_Click;
            exitButton.Click += exitButton_Click;

            // Attached before navigation starts so the first completed document from the site is
            // seen.
            webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_MainPage;
            NavigateToWebsite();
        }

        /// <summary>
        /// Only clicks the site's send button; the files must already have been entered in the edit
        /// boxes.
        /// </summary>
        private void uploadButton_Click(object sender, EventArgs e)
        {
            UploadEcsClaimFile();
        }

        private void downloadButton_Click(object sender, EventArgs e)
        {
            DownloadNextFile();
        }

        /// <summary>
        /// Starts logoff; the form is disposed when the next document completes.
        /// </summary>
        private void exitButton_Click(object sender, EventArgs e)
        {
            LogoutFromWebsite();
        }

        /// <summary>
        /// If the URL check fails, this handler stays attached, so the next completed document
        /// reruns the check. Once the check passes, the handler is removed before the login is
        /// submitted and the login handler is added afterwards, so the page loaded by the login
        /// click goes to the login handler.
        /// </summary>
        private void webBrowser_DocumentCompleted_MainPage(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (NavigatedToWebsite())
            {
                webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_MainPage;
                LoginToWebsite();
                webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_LoginPage;
            }
        }

        /// <summary>
        /// The password-expired message is checked before the login result, so an expired password
        /// leads to the change form instead of being judged a failed login. If login succeeds but
        /// the mode is neither upload, download nor remittance, no handler remains attached and the
        /// flow stops here.
        /// </summary>
        private void webBrowser_DocumentCompleted_LoginPage(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (main.webDriver.CheckPageForMessage(main.webScript.PasswordExpired))
            {
                webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_LoginPage;
                main.WriteActivityFile("Password has expired, attempting to change password");
                main.WriteCaptureFile("Password has expired, password change requested", 0);
                ChangePassword();
                webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_ChangePassword;
            }
            else if (LoggedInToWebsite())
            {
                webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_LoginPage;
                // Upload is tested first. When the upload check and the download check both pass,
                // the download happens later, from the upload-file handler.
                if (main.CheckIfDoingUpload(main.sTransmitMode))
                {
                    NavigateToUploadPage();
                    webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_UploadPage;
                }
                else if (main.CheckIfDoingDownload(main.sTransmitMode) || main.CheckIfDoingRemittance(main.sTransmitMode))
                {
                    NavigateToDownloadPage();
                    webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_DownloadPage;
                }
            }
            else
            {
                // Reached when LoggedInToWebsite returned false, after it has already written the
                // matching error file.
                Dispose();
                Application.Exit();
            }
        }

        /// <summary>
        /// Once the change is confirmed, this continues exactly as a successful login does: upload
        /// first, otherwise download or remittance. A failed change disposes the form and exits the
        /// application.
        /// </summary>
        private void webBrowser_DocumentCompleted_ChangePassword(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (PasswordChanged())
            {
                webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_ChangePassword;
                if (main.CheckIfDoingUpload(main.sTransmitMode))
                {
                    NavigateToUploadPage();
                    webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_UploadPage;
                }
                else if (main.CheckIfDoingDownload(main.sTransmitMode) || main.CheckIfDoingRemittance(main.sTransmitMode))
                {
                    NavigateToDownloadPage();
                    webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_DownloadPage;
                }
            }
            else
            {
                Dispose();
                Application.Exit();
            }
        }

        /// <summary>
        /// Detaches itself and also the login page handler, in case that one is still attached;
        /// removing a handler that is not attached has no effect. Otherwise it follows the same
        /// upload or download choice, and the same exit on failure, as the login page handler.
        /// </summary>
        private void webBrowser_DocumentCompleted_ClickedHere(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_ClickedHere;
            if (LoggedInToWebsite())
            {
                webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_LoginPage;
                if (main.CheckIfDoingUpload(main.sTransmitMode))
                {
                    NavigateToUploadPage();
                    webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_UploadPage;
                }
                else if (main.CheckIfDoingDownload(main.sTransmitMode) || main.CheckIfDoingRemittance(main.sTransmitMode))
                {
                    NavigateToDownloadPage();
                    webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_DownloadPage;
                }
            }
            else
            {
                Dispose();
                Application.Exit();
            }
        }

        /// <summary>
        /// Calls the driver's WaitForPageLoad before checking the page. The files are then entered
        /// and the send button is clicked, and the page that click loads goes to the upload-file
        /// handler.
        /// </summary>
        private void webBrowser_DocumentCompleted_UploadPage(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            main.webDriver.WaitForPageLoad();
            if (NavigatedToUploadPage())
            {
                webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_UploadPage;
                UploadEcsClaimFiles();
                webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_UploadFile;
            }
        }

        /// <summary>
        /// Handles the page returned after the send button. It reads the result and the tracking
        /// number, then either moves on to downloads when the mode includes download, or disposes
        /// the form. Remittance mode is not tested here, so an upload in that mode ends after the
        /// upload.
        /// </summary>
        private void webBrowser_DocumentCompleted_UploadFile(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            main.webDriver.WaitForPageLoad();
            if (NavigatedToUploadPage())
            {
                webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_UploadFile;
                UploadedEcsClaimFile();
                if (main.CheckIfDoingDownload(main.sTransmitMode))
                {
                    NavigateToDownloadPage();
                    webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_DownloadPage;
                }
                else
                {
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Clears old files from the download folder before setting the search options, so the
        /// folder then holds only files fetched in this run. The search click loads a page that the
        /// set-options handler picks up.
        /// </summary>
        private void webBrowser_DocumentCompleted_DownloadPage(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (NavigatedToDownloadPage())
            {
                webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_DownloadPage;
                EmptyDownloadFolder();
                SetFileDownloadOptions();
                webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_SetDownloadOptions;
            }
        }

        /// <summary>
        /// After the search results load, this builds main.htViewerFileList and starts the worker
        /// thread that downloads each entry. No page handler stays attached after this one, so
        /// later pages are reached only through the button handlers and the logout handler.
        /// </summary>
        private void webBrowser_DocumentCompleted_SetDownloadOptions(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (NavigatedToDownloadPage())
            {
                webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_SetDownloadOptions;
                GenerateDownloadFileList();
                DownloadFiles();
            }
        }

        /// <summary>
        /// Run mode "0" selects the production URL, per the log text, and any other value selects
        /// the testing URL. Errors are logged but not rethrown, so the constructor still completes.
        /// </summary>
        public void NavigateToWebsite()
        {
            try
            {
                if (main.sRunMode.Equals("0"))
                {
                    main.WriteActivityFile("Navigating to URL " + main.webScript.Url);
                    main.WriteCaptureFile("Running in Production Mode", 0);
                    main.WriteCaptureFile("Navigating to URL " + main.webScript.Url, 0);
                    main.webDriver.NavigateToUrl(main.webScript.Url);
                    sUrlAccess = main.webScript.Url;
                }
                else
                {
                    main.WriteActivityFile("Navigating to URL " + main.webScript.TestingUrl);
                    main.WriteCaptureFile("Running in Testing Mode", 0);
                    main.WriteCaptureFile("Navigating to URL " + main.webScript.TestingUrl, 0);
                    main.webDriver.NavigateToUrl(main.webScript.TestingUrl);
                    sUrlAccess = main.webScript.TestingUrl;
                }
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Cannot access '" + sUrlAccess + "' !", exception);
            }
        }

        /// <summary>
        /// Judges success by searching the loaded page for an error text rather than by a
        /// navigation result. It returns false both when that text is found and on an exception,
        /// but writes URL_ACCESS_ERROR only in the first case.
        /// </summary>
        public bool NavigatedToWebsite()
        {
            try
            {
                if (main.webDriver.CheckPageForError("The requested URL could not be retrieved"))
                {
                    main.WriteActivityFile("The URL could not be retrieved!");
                    main.WriteCaptureFile("The URL could not be retrieved", 0);
                    main.WriteErrorFile("Cannot access '" + sUrlAccess + "' !", URL_ACCESS_ERROR);
                    return false;
                }
                main.WriteActivityFile("The URL was retrieved");
                main.WriteCaptureFile("The URL was retrieved", 0);
                return true;
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Cannot check URL retrieval", exception);
                return false;
            }
        }

        /// <summary>
        /// Fills the user name and password boxes and clicks login; LoggedInToWebsite judges the
        /// resulting page. When main.bPasswordChanged is set, sNewPassword is entered instead of
        /// sPassword.
        /// </summary>
        public void LoginToWebsite()
        {
            try
            {
                main.WriteActivityFile("Logging On to Medicaid Vermont website");
                main.WriteCaptureFile("Setting the login edit box '" + main.webScript.NameEditbox + "' with user name '" + main.sUsername + "'", 0);
                main.webDriver.SetEditBoxValue(main.webScript.NameEditbox, main.sUsername);
                if (main.bPasswordChanged)
                {
                    main.WriteCaptureFile("Setting the password edit box '" + main.webScript.PasswordEditBox + "' with the new password", 0);
                    main.webDriver.SetEditBoxValue(main.webScript.PasswordEditBox, main.sNewPassword);
                }
                else
                {
                    main.WriteCaptureFile("Setting the password edit box '" + main.webScript.PasswordEditBox + "' with the password", 0);
                    main.webDriver.SetEditBoxValue(main.webScript.PasswordEditBox, main.sPassword);
                }
                main.WriteCaptureFile("Clicking the login button '" + main.webScript.LoginButton + "' to submit login ID and password", 0);
                main.webDriver.ClickButton(main.webScript.LoginButton);
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Cannot login", exception);
            }
        }

        /// <summary>
        /// A page showing the general validation error counts as a failed login. The more specific
        /// invalid user name and blank password texts only choose which message is logged, and all
        /// three cases write USER_LOGIN_ERROR. Any page without the validation error counts as a
        /// successful login.
        /// </summary>
        public bool LoggedInToWebsite()
        {
            try
            {
                main.WriteCaptureFile("Checking for valid login", 0);
                if (main.webDriver.CheckPageForError(main.webScript.ValidationError))
                {
                    if (main.webDriver.CheckPageForError(main.webScript.InvalidUsername))
                    {
                        main.WriteActivityFile("Login was unsuccessful, invalid user name or password!");
                        main.WriteCaptureFile("Login was unsuccessful, invalid user name or password", 0);
                        main.WriteErrorFile("Login failed, Invalid username and/or password!", USER_LOGIN_ERROR);
                    }
                    else if (main.webDriver.CheckPageForError(main.webScript.PasswordBlank))
                    {
                        main.WriteActivityFile("Login was unsuccessful, password was seen as blank!");
                        main.WriteCaptureFile("Login was unsuccessful, password was seen as blank", 0);
                        main.WriteErrorFile("Login failed, password was seen as blank!", USER_LOGIN_ERROR);
                    }
                    else
                    {
                        main.WriteActivityFile("Login was unsuccessful, validation error!");
                        main.WriteCaptureFile("Login was unsuccessful, validation error", 0);
                        main.WriteErrorFile("Login failed, validation error!", USER_LOGIN_ERROR);
                    }
                    return false;
                }
                main.WriteCaptureFile("Login was successful", 0);
                return true;
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Cannot login", exception);
                return false;
            }
        }

        /// <summary>
        /// The new password is NewPasswordPrefix plus one digit. If the current password starts
        /// with the prefix, ignoring case, the character just after the prefix is parsed and
        /// incremented, with 9 wrapping to 1. With prefix "X", "X4..." gives "X5" and "X9..." gives
        /// "X1"; any other password gives the prefix plus "1". The new password is entered twice,
        /// the two security responses from webScript are filled, and update is clicked. A non-digit
        /// after the prefix makes int.Parse throw; that is logged, and nothing is entered or
        /// submitted.
        /// </summary>
        public void ChangePassword()
        {
            try
            {
                main.WriteCaptureFile("Determining new password to use", 0);
                if (main.sPassword.ToLower().StartsWith(main.webScript.NewPasswordPrefix.ToLower()))
                {
                    // Only one character is read, so a suffix such as "12" is read as 1 and
                    // produces "2".
                    int passwordNumber = int.Parse(main.sPassword.Substring(main.webScript.NewPasswordPrefix.Length, 1));
                    passwordNumber++;
                    if (passwordNumber > 9)
                    {
                        passwordNumber = 1;
                    }
                    main.sNewPassword = main.webScript.NewPasswordPrefix + passwordNumber;
                }
                else
                {
                    main.sNewPassword = main.webScript.NewPasswordPrefix + "1";
                }
                main.WriteCaptureFile("New password determined", 0);
                main.WriteCaptureFile("Setting the new password edit box '" + main.webScript.NewPasswordEditBox + "' with the new password", 0);
                main.webDriver.SetEditBoxValue(main.webScript.NewPasswordEditBox, main.sNewPassword);
                main.WriteCaptureFile("Setting the new password confirmation edit box '" + main.webScript.NewPasswordConfirmEditBox + "' with the new password", 0);
                main.webDriver.SetEditBoxValue(main.webScript.NewPasswordConfirmEditBox, main.sNewPassword);
                main.WriteCaptureFile("Setting the first security response edit box '" + main.webScript.SecurityResponse1EditBox + "'", 0);
                main.webDriver.SetEditBoxValue(main.webScript.SecurityResponse1EditBox, main.webScript.SecurityResponse1);
                main.WriteCaptureFile("Setting the second security response edit box '" + main.webScript.SecurityResponse2EditBox + "'", 0);
                main.webDriver.SetEditBoxValue(main.webScript.SecurityResponse2EditBox, main.webScript.SecurityResponse2);
                main.WriteCaptureFile("Clicking the update button '" + main.webScript.UpdateButton + "' to submit new password", 0);
                main.webDriver.ClickButton(main.webScript.UpdateButton);
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Cannot change password", exception);
            }
        }

        /// <summary>
        /// Success is judged only by the confirmation text on the page; on success the new password
        /// goes to the status file under WEB_ECS_PASSWORD_CHANGE. On failure sNewPassword is reset
        /// to empty and USER_LOGIN_ERROR is written.
        /// </summary>
        public bool PasswordChanged()
        {
            try
            {
                if (main.webDriver.CheckPageForMessage("Your password has been successfully changed"))
                {
                    main.WriteActivityFile("Password was successfully changed");
                    main.WriteCaptureFile("The password has been successfully changed", 0);
                    main.WriteStatusFile(WEB_ECS_PASSWORD_CHANGE, main.sNewPassword);
                    return true;
                }
                main.WriteActivityFile("Password could not be changed!");
                main.WriteCaptureFile("The password could NOT be changed", 0);
                main.WriteErrorFile("Login failed, failed to change password!", USER_LOGIN_ERROR);
                main.sNewPassword = "";
                return false;
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Cannot check password change", exception);
                return false;
            }
        }

        /// <summary>
        /// Returns false after writing PAGE_LOAD_ERROR when the link is not found. The
        /// DocumentCompleted handlers ignore this result and attach the upload handler either way.
        /// </summary>
        public bool NavigateToUploadPage()
        {
            try
            {
                main.WriteActivityFile("Accessing upload page");
                main.WriteCaptureFile("Clicking on the link '" + main.webScript.UploadLink + "' to go to upload section", 0);
                if (!main.webDriver.ClickLink(main.webScript.UploadLink))
                {
                    main.WriteCaptureFile("Upload link could not be found, cannot go to upload page", 0);
                    main.WriteErrorFile("Cannot go to upload page", PAGE_LOAD_ERROR);
                    return false;
                }
                main.WriteCaptureFile("Upload link clicked", 0);
                return true;
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Cannot go to upload page", exception);
                return false;
            }
        }

        public bool NavigatedToUploadPage()
        {
            return true;
        }

        /// <summary>
        /// Same pattern as NavigateToUploadPage, for the download link; the download handler is
        /// attached even when this returns false.
        /// </summary>
        public bool NavigateToDownloadPage()
        {
            try
            {
                main.WriteActivityFile("Accessing download page");
                main.WriteCaptureFile("Clicking on the link '" + main.webScript.DownloadLink + "' to go to download section", 0);
                if (!main.webDriver.ClickLink(main.webScript.DownloadLink))
                {
                    main.WriteCaptureFile("Download link could not be found, cannot go to download page", 0);
                    main.WriteErrorFile("Cannot go to download page", PAGE_LOAD_ERROR);
                    return false;
                }
                main.WriteCaptureFile("Download link clicked", 0);
                return true;
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Cannot go to download page", exception);
                return false;
            }
        }

        public bool NavigatedToDownloadPage()
        {
            return true;
        }

        /// <summary>
        /// Enters up to five files from UploadDirectory, one per numbered edit box. The first file
        /// goes into UploadEditboxName plus "1" and the fifth into UploadEditboxName plus "5"; the
        /// loop breaks when the count reaches 6. For each file, an AutoFileUpload helper is built
        /// with the path before the edit box is clicked, and WaitForFileUpload(30) is called after
        /// the click. The send button is then clicked once for all entered files, even if the
        /// directory was empty.
        /// </summary>
        public bool UploadEcsClaimFiles()
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(main.webScript.UploadDirectory);
                FileInfo[] files = directoryInfo.GetFiles("*.*");
                int fileCount = 0;
                foreach (FileInfo fileInfo in files)
                {
                    fileCount++;
                    if (fileCount > 5)
                    {
                        break;
                    }
                    sPostUploadFile = fileInfo.FullName;
                    main.WriteActivityFile("Attempting to upload file '" + sPostUploadFile + "'");
                    main.WriteCaptureFile("Attempting to upload file '" + sPostUploadFile + "'", 0);
                    AutoDialog.AutoFileUpload upload = new AutoDialog.AutoFileUpload(main, main.webDriver, sPostUploadFile);
                    main.WriteCaptureFile("Setting edit box '" + main.webScript.UploadEditboxName + fileCount + "' with upload file '" + sPostUploadFile + "'", 0);
                    main.webDriver.ClickAndSetEditBox(main.webScript.UploadEditboxName + fileCount, sPostUploadFile);
                    upload.WaitForFileUpload(30);
                }
                UploadEcsClaimFile();
                return true;
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Could not complete file upload process", exception);
                return false;
            }
        }

        public bool UploadEcsClaimFile()
        {
            try
            {
                main.WriteCaptureFile("Clicking send button '" + main.webScript.UploadButton + "' to upload file", 0);
                main.webDriver.ClickButton(main.webScript.UploadButton);
                return true;
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Could not upload file via post", exception);
                return false;
            }
        }

        /// <summary>
        /// Runs only when the page shows the upload success text. The tracking number is cut from
        /// the text that SearchPageForMessage returns: it finds TrackingString, moves past it, and
        /// takes TrackingNumberLength characters, trimmed. For example, if TrackingString is found
        /// at 12 and is 4 characters long, reading starts at 16, and with a length of "10" it takes
        /// characters 16 through 25. The number is written to the status file.
        /// </summary>
        public bool UploadedEcsClaimFile()
        {
            try
            {
                if (main.webDriver.CheckPageForMessage("Uploaded successfully"))
                {
                    main.WriteCaptureFile("Retrieving tracking number", 0);
                    string pageText = main.webDriver.SearchPageForMessage("Tracking Number:");
                    int offset = pageText.IndexOf(main.webScript.TrackingString);
                    main.WriteCaptureFile("Tracking number offset '" + offset + "'", 0);
                    if (offset >= 0)
                    {
                        offset += main.webScript.TrackingString.Length;
                    }
                    string trackingNumber = pageText.Substring(offset, Convert.ToInt32(main.webScript.TrackingNumberLength)).Trim();
                    main.WriteCaptureFile("Tracking number retrieved is '" + trackingNumber + "'", 0);
                    main.WriteActivityFile("Tracking number is '" + trackingNumber + "'");
                    main.WriteStatusFile(main.WEB_ECS_TRACKING_NUMBER, trackingNumber);
                    Thread.Sleep(1000);
                    // After a one-second pause the upload directory is listed again, and the first
                    // five entries are counted in iViewerFilesUploaded and deleted. This is the
                    // same cap of five that UploadEcsClaimFiles uses when filling the edit boxes.
                    DirectoryInfo directoryInfo = new DirectoryInfo(main.webScript.UploadDirectory);
                    FileInfo[] files = directoryInfo.GetFiles("*.*");
                    int fileCount = 0;
                    foreach (FileInfo fileInfo in files)
                    {
                        fileCount++;
                        if (fileCount > 5)
                        {
                            break;
                        }
                        main.WriteActivityFile("File '" + fileInfo.FullName + "' was successfully uploaded");
                        main.WriteCaptureFile("File '" + fileInfo.FullName + "' was successfully uploaded", 0);
                        main.iViewerFilesUploaded++;
                        main.WriteActivityFile("Deleting '" + fileInfo.FullName + "' from Norrimex upload folder");
                        main.WriteCaptureFile("Deleting '" + fileInfo.FullName + "' from Norrimex upload folder", 0);
                        fileInfo.Delete();
                    }
                    return true;
                }
                main.WriteCaptureFile("File upload may not have been successful", 0);
                return false;
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Could not upload file via post", exception);
                return false;
            }
        }

        /// <summary>
        /// Meant to run on a thread that receives main as its argument. It waits two seconds, then
        /// asks the dialog helper to press the Upload caption on the window titled WebViewer, the
        /// names this form and its upload button carry.
        /// </summary>
        public static void AutoUploadEcsClaims(object oObject)
        {
            AutoDialog.AutoDialog dialog = new AutoDialog.AutoDialog((VermontMedicaidAccess) oObject, null);
            Thread.Sleep(2000);
            dialog.AutomateDialogButtonEx("WebViewer", "Upload");
        }

        /// <summary>
        /// Deletes every file in DownloadDirectory. The listing is taken before the try, so a
        /// failure to list the directory is not caught here and goes to the calling handler. A
        /// failure on one delete stops the loop and is logged, leaving the remaining files in
        /// place.
        /// </summary>
        public void EmptyDownloadFolder()
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(main.webScript.DownloadDirectory);
            FileInfo[] files = directoryInfo.GetFiles("*.*");
            try
            {
                main.WriteCaptureFile("Emptying download directory of previously downloaded files", 0);
                foreach (FileInfo fileInfo in files)
                {
                    fileInfo.Delete();
                }
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Could not empty download folder", exception);
            }
        }

        /// <summary>
        /// When both a from date and a thru date are set, FileStatusDefault on the shared script
        /// object is overwritten with "All", and that value stays for any later use of webScript.
        /// Then the status and maximum-files drop boxes are set and the search button is clicked.
        /// </summary>
        public void SetFileDownloadOptions()
        {
            try
            {
                main.WriteCaptureFile("Entering report files download process", 0);
                if ((main.sDownloadFrom.Length > 0) && (main.sDownloadThru.Length > 0))
                {
                    main.webScript.FileStatusDefault = "All";
                }
                main.WriteCaptureFile("Setting file status drop box '" + main.webScript.FileStatusDrop + "' with '" + main.webScript.FileStatusDefault + "'", 0);
                main.webDriver.SetDropBoxValue(main.webScript.FileStatusDrop, main.webScript.FileStatusDefault);
                main.WriteCaptureFile("Setting max files drop box '" + main.webScript.FileMaxDrop + "' with '" + main.webScript.FileMaxDefault + "'", 0);
                main.webDriver.SetDropBoxValueAlternate(main.webScript.FileMaxDrop, main.webScript.FileMaxDefault);
                main.WriteCaptureFile("Clicking the search button '" + main.webScript.SearchButtonName + "' to display results of search criteria", 0);
                main.webDriver.ClickButton(main.webScript.SearchButtonName);
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Could not set website to show available files", exception);
            }
        }

        /// <summary>
        /// Adds logging around the inner method. The inner method catches its own exceptions, so
        /// its boolean result is dropped here.
        /// </summary>
        public void GenerateDownloadFileList()
        {
            try
            {
                main.WriteActivityFile("Searching for files available for downloading");
                main.WriteCaptureFile("Searching for files available for downloading", 0);
                GenerateListOfFilesAndLinksForDownload();
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Could not get list of files for download", exception);
            }
        }

        /// <summary>
        /// With both dates present, a date list is built from the range and passed with the file
        /// types to pick matching links; otherwise only new reports are listed. Either way the
        /// results go into main.htViewerFileList, whose keys AutoDownload uses as file names and
        /// whose values it uses as links.
        /// </summary>
        public bool GenerateListOfFilesAndLinksForDownload()
        {
            try
            {
                if ((main.sDownloadFrom.Length > 0) && (main.sDownloadThru.Length > 0))
                {
                    main.WriteCaptureFile("Date range given, looking for files within range", 0);
                    // A new list replaces any earlier one, so dates from a previous range are not
                    // carried over.
                    main.alDownloadDateRange = new ArrayList();
                    main.GenerateDownloadDateRange(main.sDownloadFrom, main.sDownloadThru, main.alDownloadDateRange, 5);
                    main.webDriver.GetFileNamesAndLinksWithoutFilterByRange(main.alFileTypes, main.alDownloadDateRange, main.webScript.ZipLabel, main.htViewerFileList);
                }
                else
                {
                    main.WriteCaptureFile("No date range given, pulling new reports", 0);
                    main.webDriver.GetNewFileNamesAndLinksWithoutFilterByRange(main.alFileTypes, main.webScript.ZipLabel, main.htViewerFileList);
                }
                return true;
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Unable to make list of available files for download", exception);
                return false;
            }
        }

        /// <summary>
        /// Resets the download counter and starts the worker thread with main as its argument. It
        /// returns at once, leaving the UI thread free to handle the button clicks the worker
        /// triggers.
        /// </summary>
        public void DownloadFiles()
        {
            main.iViewerFilesDownloaded = 0;
            main.WriteCaptureFile("Begin looping through file name links for downloading", 0);
            tAutoDownload.Start(main);
        }

        /// <summary>
        /// Runs on the UI thread from the Download button. It reads main.sViewerFileLink, which the
        /// worker thread sets just before pressing that button, so the link clicked belongs to the
        /// current entry.
        /// </summary>
        public void DownloadNextFile()
        {
            main.WriteCaptureFile("Clicking link to download file '" + main.sViewerFileLink + "'", 0);
            main.webDriver.ClickLink(main.sViewerFileLink);
        }

        /// <summary>
        /// Static, with all state on the passed object; it runs on tAutoDownload. For each list
        /// entry, the trimmed key and value are stored as the current file name and link, and the
        /// Download caption is pressed through the dialog helper. After two seconds, an
        /// AutoFileDownload is created for that name in DownloadDirectory. A confirmed download
        /// increments iViewerFilesDownloaded and pauses two more seconds. After the list is done,
        /// the Exit caption is pressed, which leads to logoff.
        /// </summary>
        public static void AutoDownload(object oObject)
        {
            VermontMedicaidAccess access = (VermontMedicaidAccess) oObject;
            AutoDialog.AutoDialog dialog = new AutoDialog.AutoDialog(access, null);
            foreach (DictionaryEntry entry in access.htViewerFileList)
            {
                access.sViewerFileName = entry.Key.ToString().Trim();
                access.sViewerFileLink = entry.Value.ToString().Trim();
                access.WriteActivityFile("Attempting to download file '" + access.sViewerFileName + "'");
                access.WriteCaptureFile("Attempting to download file '" + access.sViewerFileName + "'", 0);
                dialog.AutomateDialogButton("WebViewer", "Download", 0x3f0800);
                Thread.Sleep(2000);
                AutoDialog.AutoFileDownload download = new AutoDialog.AutoFileDownload(access, access.webScript.DownloadDirectory, access.sViewerFileName, access.sViewerFileName);
                if (download.FileDownloaded)
                {
                    access.WriteActivityFile("ECS report file '" + access.sViewerFileName + "' downloaded");
                    access.iViewerFilesDownloaded++;
                    access.WriteCaptureFile(access.iViewerFilesDownloaded + " Files have now been downloaded", 0);
                    Thread.Sleep(2000);
                }
            }
            dialog.AutomateDialogButton("WebViewer", "Exit", 0x7a0844);
        }
        
        /// <summary>
        /// Clicks the logoff link and then attaches the logout handler, which disposes the form on
        /// the next completed document. If the click throws, the handler is not attached and the
        /// form stays open.
        /// </summary>
        public void LogoutFromWebsite()
        {
            try
            {
                main.WriteActivityFile("Logging off from Medicaid Vermont Website");
                main.WriteCaptureFile("Logging off from Medicaid Vermont Website", 0);
                main.webDriver.ClickLink("logoff");
                webBrowser.DocumentCompleted += webBrowser_DocumentCompleted_LogOut;
            }
            catch (Exception exception)
            {
                main.WriteExceptionError("Could not click logoff link", exception);
            }
        }

        private void webBrowser_DocumentCompleted_LogOut(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Detached before Dispose so it runs only once.
            webBrowser.DocumentCompleted -= webBrowser_DocumentCompleted_LogOut;
            Dispose();
        }

        /// <summary>
        /// Disposes the components container when there is one, then the base form and its child
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Makes the browser from main.webDriver fill the form and adds three small buttons
        /// captioned Upload, Download and Exit. The form's Text "WebViewer" and these captions are
        /// the strings AutoDownload and AutoUploadEcsClaims pass to the dialog helper. Changing
        /// them changes which window and buttons those calls name.
        /// </summary>
        private void InitializeComponent()
        {
            uploadButton = new Button();
            downloadButton = new Button();
            exitButton = new Button();
            SuspendLayout();
            webBrowser.Dock = DockStyle.Fill;
            webBrowser.Location = new Point(0, 0);
            webBrowser.MinimumSize = new Size(20, 20);
            webBrowser.Name = "webBrowser";
            webBrowser.Size = new Size(823, 602);
            webBrowser.TabIndex = 0;
            uploadButton.BackgroundImageLayout = ImageLayout.None;
            uploadButton.Location = new Point(5, 5);
            uploadButton.Name = "uploadButton";
            uploadButton.Size = new Size(10, 10);
            uploadButton.TabIndex = 2;
            uploadButton.Text = "Upload";
            uploadButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            uploadButton.UseVisualStyleBackColor = true;
            downloadButton.BackgroundImageLayout = ImageLayout.None;
            downloadButton.Location = new Point(15, 15);
            downloadButton.Name = "downloadButton";
            downloadButton.Size = new Size(20, 20);
            downloadButton.TabIndex = 2;
            downloadButton.Text = "Download";
            downloadButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            downloadButton.UseVisualStyleBackColor = true;
            exitButton.BackgroundImageLayout = ImageLayout.None;
            exitButton.Location = new Point(20, 20);
            exitButton.Name = "exitButton";
            exitButton.Size = new Size(25, 25);
            exitButton.TabIndex = 2;
            exitButton.Text = "Exit";
            exitButton.TextImageRelation = TextImageRelation.ImageBeforeText;
            exitButton.UseVisualStyleBackColor = true;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(823, 602);
            Controls.Add(webBrowser);
            Controls.Add(uploadButton);
            Controls.Add(downloadButton);
            Controls.Add(exitButton);
            Name = "WebViewer";
            Text = "WebViewer";
            ResumeLayout(false);
        }

    }
}
