// Stand-in for Eto.Forms.SelectFolderDialog (library stream's part): the folder the user picks in the next dialogs, named by the host.
namespace Eto.Forms
{
    public partial class SelectFolderDialog
    {
        public static string Picked { get; set; }
    }
}
