using RenlaRio.ViewModels.Shared;

namespace RenlaRio.ViewModels
{
    /// <summary>
    /// DataContext of the login window; UserName is bound TwoWay to its user box.
    /// </summary>
    public class LoginModel : NotificationModel
    {
        private string _userName = "";

        public string UserName
        {
            get { return _userName; }
            set
            {
                if (_userName != value)
                {
                    _userName = value;
                    NotifyPropertyChanged(nameof(UserName));
                }
            }
        }
    }
}
