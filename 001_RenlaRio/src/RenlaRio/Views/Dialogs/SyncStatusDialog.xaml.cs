using System.Windows;
using System.Windows.Controls;

namespace RenlaRio.Views.Dialogs
{
    /// <summary>
    /// The result of a sync, shown by ProgressTasksPage; each button raises the event that the
    /// page handles.
    /// </summary>
    public partial class SyncStatusDialog : UserControl
    {
        public event RoutedEventHandler ReplayEmpty;
        public event RoutedEventHandler GoHome;
        public event RoutedEventHandler ReplaySync;
        public event RoutedEventHandler StartUpdate;

        public SyncStatusDialog()
        {
            InitializeComponent();
        }

        private void OnReplayEmpty(object sender, RoutedEventArgs e) => ReplayEmpty?.Invoke(sender, e);

        private void OnGoHome(object sender, RoutedEventArgs e) => GoHome?.Invoke(sender, e);

        private void OnReplaySync(object sender, RoutedEventArgs e) => ReplaySync?.Invoke(sender, e);

        private void OnStartUpdate(object sender, RoutedEventArgs e) => StartUpdate?.Invoke(sender, e);
    }
}
