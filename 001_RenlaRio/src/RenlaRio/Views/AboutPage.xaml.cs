/*
 * Shows the about page and sets the licence and privacy document links to the folder for the
 * current UI language. Links open in the system's default handler, and a back button returns to
 * the previous page in the frame.
 */
using RenlaRio.ViewModels;
using RenlaRio.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace RenlaRio.Views
{
    public partial class AboutPage : Page
    {
        /// <summary>
        /// Folder codes, indexed in the same order as Globals.SuporteCultures.
        /// </summary>
        private System.Collections.Generic.List<string> lang_pos = new List<string> { "EN", "ES", "IT" };
        public AboutPage()
        {
            InitializeComponent();
            AboutModel model = new AboutModel();
            int lang_pos_int = Globals.SuporteCultures.IndexOf(Globals.CultureInfo);
            // Cultures beyond the third fall back to index 0, the "EN" folder. For example, index
            // 1 selects "ES".
            if (lang_pos_int > 2)
            {
                lang_pos_int = 0;
            }

            model.UrlLic = "https://www.vendor.example/files/app/ActualizadorRDM/Licences/" + lang_pos[lang_pos_int] + "/Licence.pdf";
            model.UrlPriv = "https://www.vendor.example/files/app/ActualizadorRDM/Licences/" + lang_pos[lang_pos_int] + "/Privacy.pdf";

            DataContext = model;
        }

        private void navigateBackButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void HandleLinkClick(object sender, RoutedEventArgs e)
        {
            // Passes the link's URI to Process.Start, which hands it to the shell to open. Setting
            // Handled stops the click from routing any further.
            Process.Start(new ProcessStartInfo(((Hyperlink)sender).NavigateUri.ToString()));
            e.Handled = true;
        }
    }
}
