/*
 * Holds the settings and log files for one WebEcs run, and passes itself to a WebViewer form as
 * the state the run works on. The constructor first clears the four output files in the working
 * folder. It then fills the s-prefixed string fields from Key=Value arguments, loads
 * WebScript.xml, creates the upload and download folders, chooses report file types from the
 * transmit mode and creates the WebDriver. When Application.Run returns, Main appends the two file
 * counters to the status file. The Write methods add timestamped or Key=Value lines, except the
 * error file, which holds only the last error.
 */
namespace WebEcs
{
    using System;
    using System.Collections;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Windows.Forms;

    public class VermontMedicaidAccess
    {
        /// <summary>
        /// All four names are relative paths, so the files land in the process working folder, not
        /// beside the executable.
        /// </summary>
        private const string ACTIVITY_FILE = "WebEcsActivity.txt";
        private const string CAPTURE_FILE = "WebEcsCapture.txt";
        private const string ERROR_FILE = "WebEcsError.txt";
        private const string STATUS_FILE = "WebEcsStatus.txt";
        private const string DATE_FORMAT = "MM/dd/yyyy";

        public readonly string WEB_ECS_TRACKING_NUMBER = "TrackingNumber";

        public WebScript webScript;
        public WebDriver webDriver;
        /// <summary>
        /// Arguments can set only the public instance fields whose names start with s, because the
        /// constructor looks them up as "s" plus the key.
        /// </summary>
        public string sTransmitMode = "";
        public string sRunMode = "";
        public string sUsername = "";
        public string sPassword = "";
        public string sNewPassword = "";
        public bool bPasswordChanged;
        public string sDownloadFrom = "";
        public string sDownloadThru = "";
        public ArrayList alDownloadDateRange = new ArrayList();
        public ArrayList alFileTypes = new ArrayList();
        public Hashtable htViewerFileList = new Hashtable();
        public string sViewerFileName = "";
        public string sViewerFileLink = "";
        public int iViewerFilesUploaded;
        public int iViewerFilesDownloaded;

        [STAThread]
        public static void Main(string[] args)
        {
            // Main only continues past Application.Run once the form has closed, so these lines
            // come after any status lines the run itself wrote.
            VermontMedicaidAccess access = new VermontMedicaidAccess(args);
            Application.Run(new WebViewer(access));
            access.WriteStatusFile("FilesUploaded", access.iViewerFilesUploaded.ToString());
            access.WriteStatusFile("FilesDownloaded", access.iViewerFilesDownloaded.ToString());
            access.WriteActivityFile("WebEcs finished");
        }

        public VermontMedicaidAccess(string[] args)
        {
            // Deleting the files first makes every file reflect only this run; File.Delete does
            // nothing for a file that is not there.
            foreach (string file in new string[] { ACTIVITY_FILE, CAPTURE_FILE, ERROR_FILE, STATUS_FILE })
            {
                File.Delete(file);
            }
            foreach (string parameter in args)
            {
                // Split with a count of 2 keeps everything after the first '=': 'Password=a=b'
                // sets 'a=b' and 'Password=' sets an empty string. An argument with no '=' gives
                // one part and is skipped.
                string[] keyValue = parameter.Split(new char[] { '=' }, 2);
                // Case is ignored, so 'UserName' reaches sUsername. An unknown key gives null and
                // is skipped, and a repeated key keeps its last value.
                FieldInfo field = GetType().GetField("s" + keyValue[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if ((field != null) && (keyValue.Length == 2))
                {
                    field.SetValue(this, keyValue[1]);
                }
            }
            // The Check methods compare case-sensitively, so upper-casing here lets 'ud' work like
            // 'UD'.
            sTransmitMode = sTransmitMode.ToUpper();
            // Giving a NewPassword argument is on its own enough to mark the password as changed.
            bPasswordChanged = sNewPassword.Length > 0;
            WriteActivityFile("WebEcs started, transmit mode '" + sTransmitMode + "', run mode '" + sRunMode + "'");
            // The script is loaded before the folders are made because their paths come from it; a
            // missing or malformed WebScript.xml throws out of the constructor.
            webScript = WebScript.Load();
            Directory.CreateDirectory(webScript.UploadDirectory);
            Directory.CreateDirectory(webScript.DownloadDirectory);
            // D adds 999 and 277CA and R adds 835, so 'DR' asks for all three types and 'U' for
            // none.
            if (CheckIfDoingDownload(sTransmitMode))
            {
                alFileTypes.Add("999");
                alFileTypes.Add("277CA");
            }
            if (CheckIfDoingRemittance(sTransmitMode))
            {
                alFileTypes.Add("835");
            }
            webDriver = new WebDriver();
        }

        public bool CheckIfDoingUpload(string sMode)
        {
            return sMode.Contains("U");
        }

        public bool CheckIfDoingDownload(string sMode)
        {
            return sMode.Contains("D");
        }

        public bool CheckIfDoingRemittance(string sMode)
        {
            return sMode.Contains("R");
        }

        /// <summary>
        /// Adds every date from sFrom through sThru, inclusive, to alDates in MM/dd/yyyy without
        /// clearing the list. For example, 11/19/2026 to 12/01/2026 adds 13 dates, and a start
        /// after the end adds none. A string in any other format makes ParseExact throw a
        /// FormatException.
        /// </summary>
        public void GenerateDownloadDateRange(string sFrom, string sThru, ArrayList alDates, int iReserved)
        {
            DateTime thru = DateTime.ParseExact(sThru, DATE_FORMAT, CultureInfo.InvariantCulture);
            for (DateTime date = DateTime.ParseExact(sFrom, DATE_FORMAT, CultureInfo.InvariantCulture); date <= thru; date = date.AddDays(1))
            {
                alDates.Add(date.ToString(DATE_FORMAT, CultureInfo.InvariantCulture));
            }
            WriteCaptureFile("Download date range holds " + alDates.Count + " dates", 0);
        }

        public void WriteActivityFile(string sMessage)
        {
            // The "G" timestamp follows the current culture, so its layout depends on the machine.
            AppendLine(ACTIVITY_FILE, DateTime.Now.ToString("G") + " " + sMessage);
        }

        public void WriteCaptureFile(string sMessage, int iIndent)
        {
            // Each indent level adds four spaces, so iIndent 2 puts eight spaces between the
            // timestamp and the message.
            AppendLine(CAPTURE_FILE, DateTime.Now.ToString("G") + " " + new string(' ', iIndent * 4) + sMessage);
        }

        public void WriteErrorFile(string sMessage, int iErrorCode)
        {
            // Writes over the file rather than appending, so it keeps only the most recent
            // ErrorCode and ErrorMessage pair.
            File.WriteAllText(ERROR_FILE, "ErrorCode=" + iErrorCode + Environment.NewLine + "ErrorMessage=" + sMessage + Environment.NewLine);
        }

        public void WriteExceptionError(string sMessage, Exception exception)
        {
            // The capture log gets the whole exception text, stack trace included, while the error
            // file gets only its message.
            WriteCaptureFile(sMessage + ": " + exception, 0);
            WriteErrorFile(sMessage + ": " + exception.Message, WebViewer.EXCEPTION_ERROR);
        }

        public void WriteStatusFile(string sKey, string sValue)
        {
            AppendLine(STATUS_FILE, sKey + "=" + sValue);
        }

        private void AppendLine(string sFile, string sLine)
        {
            // Locking on the instance keeps appends made through this object from several threads
            // one at a time.
            lock (this)
            {
                File.AppendAllText(sFile, sLine + Environment.NewLine);
            }
        }
    }
}
