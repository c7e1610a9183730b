// Stand-in for Eto.Forms.SelectFolderDialog (panel stream's part of Eto): nobody is at the screen to browse, so the
// dialog confirms the folder it was opened at when that folder exists, and is cancelled otherwise.
namespace Eto.Forms
{
    public enum DialogResult { None, Ok, Cancel }

    public partial class SelectFolderDialog
    {
        public string Title { get; set; }

        public string Directory { get; set; }

        public DialogResult ShowDialog(Control parent) =>
            !string.IsNullOrWhiteSpace(Directory = Picked ?? Directory) && System.IO.Directory.Exists(Directory) ? DialogResult.Ok : DialogResult.Cancel;
    }
}
