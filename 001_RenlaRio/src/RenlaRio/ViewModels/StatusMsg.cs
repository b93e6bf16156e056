/*
 * View model state for a sync-status indicator: an open flag plus visibilities for the whole
 * indicator, for the in-progress, success and error parts. Each setter stores a new value and
 * raises NotifyPropertyChanged with the property's name only when the value actually changes, so
 * bound WPF elements refresh. The visibilities are independent, and nothing here keeps success,
 * error and in-progress mutually exclusive.
 */
using RenlaRio.Utils;
using RenlaRio.Utils.Logging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using RenlaRio.ViewModels.Shared;
using System.Runtime.CompilerServices;
namespace RenlaRio.ViewModels
{
    public class StatusMsg : NotificationModel
    {
        #region Private Properties
        private bool _isSyncStatusOpen;
        private Visibility _isSyncStatusVisible = Visibility.Collapsed;
        /// <summary>
        /// No initializer, so this starts as Visibility.Visible, the enum's zero value, while the
        /// other visibilities start Collapsed.
        /// </summary>
        private Visibility _inProccess;
        private Visibility _isSuccess = Visibility.Collapsed;
        private Visibility _isError = Visibility.Collapsed;
        #endregion

        #region "Public Properties"

        /// <summary>Use this property to get or set the value.</summary>

        public bool IsSyncStatusOpen
        {
            get
            {
                return _isSyncStatusOpen;
            }
            set
            {
                // Setting the current value again raises no notification.
                if (value != _isSyncStatusOpen)
                {
                    _isSyncStatusOpen = value;
                    NotifyPropertyChanged("IsSyncStatusOpen");
                }
            }
        }
        /// <summary>Use this property to get or set the value.</summary>

        public Visibility IsSyncStatusVisible
        {
            get
            {
                return _isSyncStatusVisible;
            }
            set
            {
                if (value != _isSyncStatusVisible)
                {
                    _isSyncStatusVisible = value;
                    NotifyPropertyChanged("IsSyncStatusVisible");
                }
            }
        }
        public Visibility InProccess
        {
            get
            {
                return _inProccess;
            }
            set
            {
                if (value != _inProccess)
                {
                    _inProccess = value;
                    // The string passed must match the property name exactly, or bound elements
                    // will not see the change.
                    NotifyPropertyChanged("InProccess");
                }
            }
        }
        public Visibility IsSuccess
        {
            get
            {
                return _isSuccess;
            }
            set
            {
                if (value != _isSuccess)
                {
                    _isSuccess = value;
                    NotifyPropertyChanged("IsSuccess");
                }
            }
        }
        public Visibility IsError
        {
            get
            {
                return _isError;
            }
            set
            {
                if (value != _isError)
                {
                    _isError = value;
                    NotifyPropertyChanged("IsError");
                }
            }
        }


        #endregion

    }

}
