/*
 * WPF page code-behind: the validate click moves the hosting navigator on to a new
 * UpdateValidationPage.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenlaRio.Views
{
    /// <summary>
    /// Logique d'interaction pour ConfInfoPage.xaml
    /// </summary>
    public partial class ConfInfoPage : Page
    {
        public ConfInfoPage()
        {
            InitializeComponent();
        }

        public void OnValidateClick(object sender, RoutedEventArgs e)
        {
            // NavigationService is null unless the page sits inside a Frame or NavigationWindow.
            this.NavigationService.Navigate(new UpdateValidationPage());
        }
    }
}
