using System.ComponentModel;

namespace RenlaRio.ViewModels.Shared
{
    /// <summary>
    /// Base of the view-models that the views bind to; raises PropertyChanged for the named
    /// property.
    /// </summary>
    public abstract class NotificationModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
