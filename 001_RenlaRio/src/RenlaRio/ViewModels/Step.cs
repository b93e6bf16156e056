/*
 * View model for one step of a step list. It holds a number, an enabled flag, a label, a progress
 * value, five visibility flags (progress bar, ok, waiting, error, skip) and a circle-progress
 * flag. Every setter stores the value and raises NotifyPropertyChanged with the property's name
 * only when the value differs from the current one. A new Step starts at number 0, disabled, with
 * text "---", progress 0 and every visibility Collapsed. Nothing in the class links the visibility
 * flags, so callers choose which combination is shown.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Animation;
using RenlaRio.ViewModels.Shared;
namespace RenlaRio.ViewModels
{
    public class Step : NotificationModel
    {
        #region Private Properties

        private int _stepNumber = 0;

        private bool _isEnabled = false;
        private string _stepText = "---";
        /// <summary>
        /// This field is public, so code that writes it directly skips the ProgressValue setter and
        /// raises no change notification; bound views update only through the property.
        /// </summary>
        public int _progressValue = 0;

        private Visibility _progressBarVisibility = Visibility.Collapsed;
        private Visibility _okVisibility = Visibility.Collapsed;
        private Visibility _waitingVisibility = Visibility.Collapsed;
        private Visibility _errorVisibility = Visibility.Collapsed;
        private Visibility _skipVisibility = Visibility.Collapsed;
        private bool _circleProgress = false;
        #endregion

        #region "Public Properties"

        /// <summary>Use this property to get or set the value.</summary>

        public int StepNumber
        {
            get
            {
                return _stepNumber;
            }
            set
            {
                if (value != _stepNumber)
                {
                    _stepNumber = value;
                    NotifyPropertyChanged("StepNumber");
                }
            }
        }
        /// <summary>Use this property to get or set the value.</summary>

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                if (value != _isEnabled)
                {
                    _isEnabled = value;
                    NotifyPropertyChanged("IsEnabled");
                }
            }
        }
        public string StepText
        {
            get
            {
                return _stepText;
            }
            set
            {
                // String != compares contents, so assigning an equal string raises nothing, while
                // null versus "---" counts as a change.
                if (value != _stepText)
                {
                    _stepText = value;
                    NotifyPropertyChanged("StepText");
                }
            }
        }
        /// <summary>
        /// No range is enforced; any int, including negative values, is stored and reported to the
        /// view as given.
        /// </summary>
        public int ProgressValue
        {
            get
            {
                return _progressValue;
            }
            set
            {
                if (value != _progressValue)
                {
                    _progressValue = value;
                    NotifyPropertyChanged("ProgressValue");
                }
            }
        }
        public Visibility ProgressBarVisibility
        {
            get
            {
                return _progressBarVisibility;
            }
            set
            {
                // All five visibility setters use the same change guard, so setting Collapsed on
                // an already collapsed element raises no event.
                if (value != _progressBarVisibility)
                {
                    _progressBarVisibility = value;
                    NotifyPropertyChanged("ProgressBarVisibility");
                }
            }
        }
        public Visibility OkVisibility
        {
            get
            {
                return _okVisibility;
            }
            set
            {
                if (value != _okVisibility)
                {
                    _okVisibility = value;
                    NotifyPropertyChanged("OkVisibility");
                }
            }
        }
        public Visibility WaitingVisibility
        {
            get
            {
                return _waitingVisibility;
            }
            set
            {
                if (value != _waitingVisibility)
                {
                    _waitingVisibility = value;
                    NotifyPropertyChanged("WaitingVisibility");
                }
            }
        }
        public Visibility ErrorVisibility
        {
            get
            {
                return _errorVisibility;
            }
            set
            {
                if (value != _errorVisibility)
                {
                    _errorVisibility = value;
                    NotifyPropertyChanged("ErrorVisibility");
                }
            }
        }
        public Visibility SkipVisibility
        {
            get
            {
                return _skipVisibility;
            }
            set
            {
                if (value != _skipVisibility)
                {
                    _skipVisibility = value;
                    NotifyPropertyChanged("SkipVisibility");
                }
            }
        }
        /// <summary>
        /// Plain boolean with the same change guard; unlike the visibilities it starts false rather
        /// than Collapsed and can be bound directly to a bool property.
        /// </summary>
        public bool CircleProgress
        {
            get
            {
                return _circleProgress;
            }
            set
            {
                if (value != _circleProgress)
                {
                    _circleProgress = value;
                    NotifyPropertyChanged("CircleProgress");
                }
            }
        }
        #endregion




    }
}
