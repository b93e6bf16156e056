/*
 * Main application window that fills the working area of the screen it opens on and starts on the
 * device selector page. While the frame shows the update info, update validation or task progress
 * page, it refuses to close and shows a message instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Forms;
using RenlaRio.Views;
using System.Drawing;
using RenlaRio.Utils.WebClient;
using RenlaRio.Utils.Session;
using RenlaRio.Utils.Logging;
using Properties = BravoLin.Properties;

namespace RenlaRio
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private int state = 1;

        public MainWindow()
        {
            InitializeComponent();

            
            // The screen is picked from the window's top-left corner, so a window on a second
            // monitor is sized to that monitor.
            System.Windows.Forms.Screen myScreen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)Left, (int)Top));

            // Set size app

            if(myScreen.Primary)
            {
                // Width is 80% of the work area and height is all of it. For example, a 1920×1040
                // work area gives 1536×1040.
                Width = SystemParameters.WorkArea.Width * 0.8;
                Height = SystemParameters.WorkArea.Height;
            }
            else
            {
                Width = myScreen.WorkingArea.Width * 0.8;
                Height = myScreen.WorkingArea.Height;
            }

            

            MainFrame.Navigate(new DevicesMultiSelectorPage());
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            object current_page = MainFrame.NavigationService.Content;
            // Cancelling the event keeps the window open, so the user cannot close it while an
            // update or its tasks are on screen.
            if (current_page is UpdateInfoPage || current_page is UpdateValidationPage || current_page is ProgressTasksPage)
            {
                System.Windows.MessageBox.Show(Properties.LangResources.close_msg);
                e.Cancel = true;
            }
            else
            {
                e.Cancel = false;
            }
        }
    }
}
