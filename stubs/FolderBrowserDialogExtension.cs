// Stand-in for .NET 8's FolderBrowserDialog.InitialDirectory and .UseDescriptionForTitle, which
// net48 lacks. InitialDirectory is net48's SelectedPath before the dialog opens; the classic dialog
// shows Description itself, so UseDescriptionForTitle has nothing to change.
namespace ParcheadorDRV3;

internal static class FolderBrowserDialogExtension
{
    extension(FolderBrowserDialog dialog)
    {
        public string InitialDirectory
        {
            get => dialog.SelectedPath;
            set => dialog.SelectedPath = value;
        }

        public bool UseDescriptionForTitle
        {
            get => true;
            set { }
        }
    }
}
