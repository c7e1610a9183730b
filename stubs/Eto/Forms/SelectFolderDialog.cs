// Stand-in for Eto.Forms.SelectFolderDialog: nobody is at the screen to browse, so the dialog confirms the folder the
// host names as the user's pick (Picked), else the folder it was opened at, when that folder exists; it is cancelled otherwise.
namespace Eto.Forms
{
    public enum DialogResult { None, Ok, Cancel }

    public partial class SelectFolderDialog
    {
        /// <summary>The folder the user picks in the next dialogs, named by the host.</summary>
        public static string Picked { get; set; }

        public string Title { get; set; }

        public string Directory { get; set; }

        /// <summary>
        /// Opens no window, unlike Eto, which lets the user browse; a set Picked overwrites
        /// Directory.
        /// </summary>
        public DialogResult ShowDialog(Control parent) =>
            !string.IsNullOrWhiteSpace(Directory = Picked ?? Directory) && System.IO.Directory.Exists(Directory) ? DialogResult.Ok : DialogResult.Cancel;
    }
}
