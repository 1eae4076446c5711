// Stand-in for the WindowsAPICodePack package (not served): CommonOpenFileDialog as a folder or
// file picker over the Windows Forms dialogs.
using System.IO;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { None, Ok, Cancel }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            // A shell location such as "::{GUID}" (the computer view) is not a folder path.
            string start = InitialDirectory != null && Directory.Exists(InitialDirectory) ? InitialDirectory : "";
            if (IsFolderPicker)
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = start })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                    FileName = dialog.SelectedPath;
                }
            }
            else
            {
                using (var dialog = new OpenFileDialog { InitialDirectory = start })
                {
                    if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                    FileName = dialog.FileName;
                }
            }
            return CommonFileDialogResult.Ok;
        }
    }
}
