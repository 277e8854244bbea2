// Stand-in for Ookii.Dialogs.WinForms: the folder dialog hands on to WinForms' FolderBrowserDialog;
// the progress dialog, like the library's, runs its work on a background thread.
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;

namespace Ookii.Dialogs.WinForms
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }
        public string Description { get; set; }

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

    public class ProgressDialog : Component
    {
        public event DoWorkEventHandler DoWork;

        public void Show() => ThreadPool.QueueUserWorkItem(state => DoWork?.Invoke(this, new DoWorkEventArgs(state)));
    }
}
