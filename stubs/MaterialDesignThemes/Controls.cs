// Stand-in for the MaterialDesignThemes.Wpf package (not served by any registry here).
// Only the types and members the application uses, built on plain WPF.
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf.Transitions")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Only these seventeen kinds exist here, while MaterialDesignThemes defines far more, so a
    /// XAML value naming any other kind fails to parse.
    /// </summary>
    public enum PackIconKind
    {
        AlertCircle, ArrowLeft, CheckCircle, ClockOutline, Close, CloseCircle, ContentSave, Download, Eye, EyeOff,
        FolderOpen, HelpCircle, Home, Refresh, SkipNext, Usb, Wifi
    }

    /// <summary>Draws the name of its Kind as text, in place of the icon font.</summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        private FormattedText Text()
        {
            return new FormattedText(Kind.ToString(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 9, Foreground ?? Brushes.Black, 1.0);
        }

        /// <summary>
        /// The size follows the 9-point Segoe UI name text, so icons vary in width, unlike
        /// MaterialDesignThemes, which draws each kind from vector path data.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            var text = Text();
            return new Size(text.Width, text.Height);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawText(Text(), new Point(0, 0));
        }
    }

    public class Card : ContentControl
    {
        static Card()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
        }
    }

    public class DialogClosingEventArgs : RoutedEventArgs
    {
        public DialogClosingEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }
    }

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    /// <summary>Shows DialogContent over its Content while IsOpen is true.</summary>
    public class DialogHost : ContentControl
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand();

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DialogHost)d).OnIsOpenChanged((bool)e.NewValue)));
        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost));
        public static readonly DependencyProperty CloseOnClickAwayProperty = DependencyProperty.Register(nameof(CloseOnClickAway), typeof(bool), typeof(DialogHost));

        private TaskCompletionSource<object> _session;
        private DialogClosingEventHandler _closing;
        private object _result;

        static DialogHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
        }

        public DialogHost()
        {
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) => Close(e.Parameter)));
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public object DialogContent
        {
            get { return GetValue(DialogContentProperty); }
            set { SetValue(DialogContentProperty, value); }
        }

        public bool CloseOnClickAway
        {
            get { return (bool)GetValue(CloseOnClickAwayProperty); }
            set { SetValue(CloseOnClickAwayProperty, value); }
        }

        internal Task<object> Show(object content, DialogClosingEventHandler closing)
        {
            _session = new TaskCompletionSource<object>();
            _closing = closing;
            _result = null;
            DialogContent = content;
            IsOpen = true;
            return _session.Task;
        }

        private void Close(object parameter)
        {
            _result = parameter;
            IsOpen = false;
        }

        private void OnIsOpenChanged(bool isOpen)
        {
            if (isOpen || _session == null)
            {
                return;
            }
            var session = _session;
            var closing = _closing;
            _session = null;
            _closing = null;
            // The handler runs after IsOpen is already false and cannot stop the close, unlike
            // MaterialDesignThemes, whose DialogClosingEventArgs can cancel it.
            closing?.Invoke(this, new DialogClosingEventArgs(_result));
            session.TrySetResult(_result);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A click on the shaded overlay, outside the dialog's own content, closes it.
            if (IsOpen && CloseOnClickAway && e.OriginalSource is FrameworkElement source && source.Name == "PART_Overlay")
            {
                Close(null);
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }
    }

    public static class DialogHostEx
    {
        public static Task<object> ShowDialog(this DependencyObject host, object content, DialogClosingEventHandler closing)
        {
            // Casts the object itself to DialogHost and throws for any other element, unlike
            // MaterialDesignThemes, which finds the enclosing DialogHost.
            return ((DialogHost)host).Show(content, closing);
        }
    }

    /// <summary>Shows LeftDrawerContent beside its Content while IsLeftDrawerOpen is true.</summary>
    public class DrawerHost : ContentControl
    {
        public static readonly DependencyProperty IsLeftDrawerOpenProperty = DependencyProperty.Register(nameof(IsLeftDrawerOpen), typeof(bool), typeof(DrawerHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty LeftDrawerContentProperty = DependencyProperty.Register(nameof(LeftDrawerContent), typeof(object), typeof(DrawerHost));

        static DrawerHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DrawerHost), new FrameworkPropertyMetadata(typeof(DrawerHost)));
        }

        public bool IsLeftDrawerOpen
        {
            get { return (bool)GetValue(IsLeftDrawerOpenProperty); }
            set { SetValue(IsLeftDrawerOpenProperty, value); }
        }

        public object LeftDrawerContent
        {
            get { return GetValue(LeftDrawerContentProperty); }
            set { SetValue(LeftDrawerContentProperty, value); }
        }
    }

    public class SnackbarMessageQueue
    {
        internal event Action<object, TimeSpan> Message;

        public void Enqueue(object content)
        {
            Enqueue(content, null, null, null, false, false, null);
        }

        /// <summary>
        /// The action content, handler, argument, promote and duplicate arguments are ignored and
        /// nothing is queued, so a new message replaces the shown one at once, unlike
        /// MaterialDesignThemes.
        /// </summary>
        public void Enqueue(object content, object actionContent, Action<object> actionHandler, object actionArgument, bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride)
        {
            Message?.Invoke(content, durationOverride ?? TimeSpan.FromSeconds(3));
        }
    }

    /// <summary>Shows each message of its queue for its duration.</summary>
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => ((Snackbar)d).OnQueueChanged((SnackbarMessageQueue)e.OldValue, (SnackbarMessageQueue)e.NewValue)));

        private readonly DispatcherTimer _timer = new DispatcherTimer();

        public Snackbar()
        {
            Visibility = Visibility.Collapsed;
            _timer.Tick += (s, e) => { _timer.Stop(); Visibility = Visibility.Collapsed; };
        }

        public SnackbarMessageQueue MessageQueue
        {
            get { return (SnackbarMessageQueue)GetValue(MessageQueueProperty); }
            set { SetValue(MessageQueueProperty, value); }
        }

        private void OnQueueChanged(SnackbarMessageQueue oldQueue, SnackbarMessageQueue newQueue)
        {
            if (oldQueue != null) oldQueue.Message -= Show;
            if (newQueue != null) newQueue.Message += Show;
        }

        private void Show(object content, TimeSpan duration)
        {
            Dispatcher.Invoke(() =>
            {
                Content = content;
                Visibility = Visibility.Visible;
                _timer.Stop();
                _timer.Interval = duration;
                _timer.Start();
            });
        }
    }

    [MarkupExtensionReturnType(typeof(SnackbarMessageQueue))]
    public class MessageQueueExtension : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new SnackbarMessageQueue();
        }
    }

    /// <summary>The hint is shown as the element's tool tip.</summary>
    public static class HintAssist
    {
        /// <summary>
        /// This also overwrites any ToolTip set on the element, unlike MaterialDesignThemes, where
        /// the hint is text shown inside the field.
        /// </summary>
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist),
            new PropertyMetadata(null, (d, e) => { if (d is FrameworkElement element) element.ToolTip = e.NewValue; }));

        public static object GetHint(DependencyObject element) { return element.GetValue(HintProperty); }

        public static void SetHint(DependencyObject element, object value) { element.SetValue(HintProperty, value); }
    }

    /// <summary>
    /// While IsIndicatorVisible is true the wait cursor is shown; a disabled button takes no
    /// cursor of its own, so it is set for the whole application.
    /// </summary>
    public static class ButtonProgressAssist
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached("Value", typeof(double), typeof(ButtonProgressAssist));
        /// <summary>
        /// Value and IsIndeterminate have no effect and no progress is drawn on the button, unlike
        /// MaterialDesignThemes. Any button turning its indicator off clears the cursor for all.
        /// </summary>
        public static readonly DependencyProperty IsIndicatorVisibleProperty = DependencyProperty.RegisterAttached("IsIndicatorVisible", typeof(bool), typeof(ButtonProgressAssist),
            new PropertyMetadata(false, (d, e) => Mouse.OverrideCursor = (bool)e.NewValue ? Cursors.Wait : null));
        public static readonly DependencyProperty IsIndeterminateProperty = DependencyProperty.RegisterAttached("IsIndeterminate", typeof(bool), typeof(ButtonProgressAssist));

        public static double GetValue(DependencyObject element) { return (double)element.GetValue(ValueProperty); }

        public static void SetValue(DependencyObject element, double value) { element.SetValue(ValueProperty, value); }
    }
}

namespace MaterialDesignThemes.Wpf.Transitions
{
    /// <summary>Shows only its selected slide; the first slide until one is selected.</summary>
    public class Transitioner : Selector
    {
        static Transitioner()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Transitioner), new FrameworkPropertyMetadata(typeof(Transitioner)));
        }

        /// <summary>
        /// Slides switch at once, without the animated transition of MaterialDesignThemes.
        /// </summary>
        public Transitioner()
        {
            Loaded += (s, e) =>
            {
                if (SelectedIndex < 0 && Items.Count > 0) SelectedIndex = 0;
            };
        }
    }

    public class TransitionerSlide : ContentControl
    {
    }
}
