// Stand-in for Ookii.Dialogs.WinForms' folder dialog, handing on to WinForms', and progress dialog.
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace Ookii.Dialogs.WinForms
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath, Description;

        public DialogResult ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog { SelectedPath = SelectedPath, Description = Description })
            {
                var result = dialog.ShowDialog();
                SelectedPath = dialog.SelectedPath;
                return result;
            }
        }
    }

    public class ProgressDialog
    {
        public event DoWorkEventHandler DoWork;

        // Runs the work on a background thread.
        public void Show() => ThreadPool.QueueUserWorkItem(state => DoWork?.Invoke(this, new DoWorkEventArgs(state)));
    }
}
