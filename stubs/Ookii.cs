// Stand-in for Ookii.Dialogs.WinForms' folder dialog, handing on to WinForms', and progress dialog.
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

    // Shows nothing: the module hands it no work.
    public class ProgressDialog
    {
        public void Show()
        {
        }
    }
}
