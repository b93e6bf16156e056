/*
 * Settings page where the user picks a UI language from the supported cultures; saving stores the
 * choice as a list index, applies it to the current thread, and opens a fresh devices page.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RenlaRio.Tasks;
using RenlaRio.ViewModels;


namespace RenlaRio.Views
{
    public partial class SettingsPage : Page
    {
        public SettingsPage()
        {
            InitializeComponent();
            DataContext = new ComboBoxesViewModel(); 
            // If the current culture is not in the list, IndexOf gives -1, which leaves the combo
            // box with no selection.
            int index = Globals.SuporteCultures.IndexOf(Globals.CultureInfo);
            LangsComboBox.SelectedIndex = index;
        }

        private void navigateBackButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }

        private void saveChangesButton_Click(object sender, RoutedEventArgs e)
        {
            int index = LangsComboBox.SelectedIndex;
            // Skips the -1 "nothing selected" case, so the thread is then reset to the unchanged
            // culture.
            if (index >= 0 && index < Globals.SuporteCultures.Count)
            {
                Globals.CultureInfo = Globals.SuporteCultures[index];
                BravoLin.Properties.Settings.Default.defaultLang = index;
                BravoLin.Properties.Settings.Default.Save();
            }
            Thread.CurrentThread.CurrentCulture = Globals.CultureInfo;
            Thread.CurrentThread.CurrentUICulture = Globals.CultureInfo;

            // Drops the previous page from the back stack so that page, built under the old
            // culture, is not returned to.
            NavigationService.RemoveBackEntry();
            NavigationService.Navigate(new DevicesMultiSelectorPage());
        }
    }
}
