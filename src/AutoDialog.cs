/*
 * Finds a visible WinForms dialog by its exact title, polling Application.OpenForms, and presses a
 * named button on it, optionally first typing a file name into the dialog. AutoFileUpload starts
 * this watch on a background thread in its constructor, so the action that opens the upload dialog
 * must come after construction. AutoFileDownload answers the save dialog inside its constructor,
 * blocking the caller, and then polls for the saved file.
 */
namespace AutoDialog
{
    using System;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using WebEcs;

    public class AutoDialog
    {
        protected VermontMedicaidAccess main;
        protected WebDriver driver;

        public AutoDialog(VermontMedicaidAccess mainIn, WebDriver driverIn)
        {
            main = mainIn;
            driver = driverIn;
        }

        public bool AutomateDialogButton(string sTitle, string sButton, int iWindowHandle)
        {
            return AutomateDialogButtonEx(sTitle, sButton);
        }

        public bool AutomateDialogButtonEx(string sTitle, string sButton)
        {
            // Allows 30 seconds and types no file name.
            return AnswerDialog(sTitle, sButton, null, 30);
        }

        protected bool AnswerDialog(string sTitle, string sButton, string sFileName, int iSeconds)
        {
            Form dialog = null;
            // Checks every 100 ms for up to iSeconds * 10 rounds, so 30 seconds gives 300 checks;
            // with iSeconds of 0 or less the loop never runs and the method reports failure.
            for (int wait = 0; (dialog == null) && (wait < iSeconds * 10); wait++)
            {
                Thread.Sleep(100);
                foreach (Form form in Application.OpenForms)
                {
                    // With a driver, only dialogs owned by the browser's form match, which keeps
                    // out a same-titled window from another owner; when several forms match, the
                    // last one in OpenForms wins.
                    if (form.Text.Equals(sTitle) && form.Visible && ((driver == null) || (form.Owner == driver.GetWebBrowser().FindForm())))
                    {
                        dialog = form;
                    }
                }
            }
            if (dialog == null)
            {
                main.WriteCaptureFile("Window '" + sTitle + "' was not found", 0);
                return false;
            }
            main.WriteCaptureFile("Pressing '" + sButton + "' on window '" + sTitle + "'", 0);
            // Invoke runs the typing and the click on the dialog's UI thread, where its controls
            // must be touched, and blocks until they finish; the button caption is compared with
            // ampersands removed, so '&Open' matches 'Open'.
            dialog.Invoke((MethodInvoker) delegate
            {
                if (sFileName != null)
                {
                    // Fills the first editable combo box or text box found in depth-first order;
                    // if none exists FindControl gives null, and the assignment throws through
                    // Invoke to the caller.
                    FindControl(dialog, control => ((control is ComboBox) && (((ComboBox) control).DropDownStyle != ComboBoxStyle.DropDownList)) || (control is TextBox)).Text = sFileName;
                }
                ((Button) FindControl(dialog, control => (control is Button) && control.Text.Replace("&", "").Equals(sButton))).PerformClick();
            });
            // True means the button was pressed, not that the dialog has closed.
            return true;
        }

        /// <summary>
        /// Pre-order depth-first search: each control is tested before its children, the first hit
        /// in Controls order is returned, and null means no match anywhere below parent.
        /// </summary>
        private static Control FindControl(Control parent, Predicate<Control> match)
        {
            foreach (Control control in parent.Controls)
            {
                Control found = match(control) ? control : FindControl(control, match);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class AutoFileUpload : AutoDialog
    {
        private Thread tAnswer;

        public AutoFileUpload(VermontMedicaidAccess mainIn, WebDriver driverIn, string sFileName) : base(mainIn, driverIn)
        {
            // The result of AnswerDialog is dropped, so callers learn only whether the thread
            // ended, not whether the dialog was found.
            tAnswer = new Thread(() => AnswerDialog("Choose File to Upload", "Open", sFileName, 30));
            tAnswer.IsBackground = true;
            tAnswer.Start();
        }

        public bool WaitForFileUpload(int iSeconds)
        {
            // Join gives false when the answering thread is still running after iSeconds, and true
            // once it has ended for any reason.
            return tAnswer.Join(iSeconds * 1000);
        }
    }

    public class AutoFileDownload : AutoDialog
    {
        private string sSavePath;

        public AutoFileDownload(VermontMedicaidAccess mainIn, string sFolder, string sFileName, string sSaveAsName) : base(mainIn, null)
        {
            sSavePath = Path.GetFullPath(Path.Combine(sFolder, sSaveAsName));
            main.WriteCaptureFile("Saving file '" + sFileName + "' as '" + sSavePath + "'", 0);
            if (AnswerDialog("Save As", "Save", sSavePath, 30))
            {
                // Waits at most 300 × 100 ms = 30 s for the file to appear, and only when the Save
                // button was pressed.
                for (int wait = 0; !FileDownloaded && (wait < 300); wait++)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public bool FileDownloaded
        {
            // Tests only existence, so a file already at sSavePath before the download counts as
            // downloaded at once.
            get { return File.Exists(sSavePath); }
        }
    }
}
