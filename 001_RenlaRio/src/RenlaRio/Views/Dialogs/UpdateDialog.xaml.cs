using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RenlaRio.Views.Dialogs
{
    /// <summary>
    /// Tells the user that this version is no longer supported and links to the download; closing
    /// it closes the login window.
    /// </summary>
    public partial class UpdateDialog : UserControl
    {
        public UpdateDialog()
        {
            InitializeComponent();
        }

        private void DownloadLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
