/*
 * WPF page code-behind that goes to an UpdateValidationPage on validate and has a slider Loaded
 * handler with an empty body.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenlaRio.Views
{
    /// <summary>
    /// Logique d'interaction pour UpdateInfoPage.xaml
    /// </summary>
    public partial class UpdateInfoPage : Page
    {
        public UpdateInfoPage()
        {
            InitializeComponent();
        }

        public void OnValidateClick(object sender, RoutedEventArgs e)
        {
            // Each click builds a fresh UpdateValidationPage, so no page state is reused from an
            // earlier visit.
            this.NavigationService.Navigate(new UpdateValidationPage());
        }

        private void HwTestSlider_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
