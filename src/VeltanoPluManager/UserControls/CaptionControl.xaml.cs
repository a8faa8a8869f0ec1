/*
 * User control with a caption and paired get and set texts, each with its own enabled flag and
 * click event, exposed as dependency properties so a parent view can bind them. The constructor
 * makes the control its own DataContext, so bindings inside its XAML resolve against these
 * properties; the two click handlers re-raise their clicks as GetClick and SetClick with the
 * control as sender.
 */
using System.Windows;
using System.Windows.Controls;

namespace Veltano.PluManager.UserControls
{
    public partial class CaptionControl : UserControl
    {
        /// <summary>
        /// Caption and both text properties default to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty CaptionProperty =
      DependencyProperty.Register("Caption", typeof(string), typeof(CaptionControl),
        new UIPropertyMetadata(""));

        public static readonly DependencyProperty GetTextProperty =
          DependencyProperty.Register("GetText", typeof(string), typeof(CaptionControl),
            new UIPropertyMetadata(""));

        public static readonly DependencyProperty SetTextProperty =
          DependencyProperty.Register("SetText", typeof(string), typeof(CaptionControl),
            new UIPropertyMetadata(""));

        /// <summary>
        /// Both enabled flags default to false until set or bound by the parent.
        /// </summary>
        public static readonly DependencyProperty IsGetEnabledProperty =
          DependencyProperty.Register("IsGetEnabled", typeof(bool), typeof(CaptionControl),
            new PropertyMetadata(false));

        public static readonly DependencyProperty IsSetEnabledProperty =
          DependencyProperty.Register("IsSetEnabled", typeof(bool), typeof(CaptionControl),
            new PropertyMetadata(false));

        public CaptionControl()
        {
            this.InitializeComponent();
            // This replaces any inherited DataContext, so a parent binding on this control's
            // properties must name its source explicitly instead of relying on the parent's
            // DataContext.
            DataContext = this;
        }
        public string Caption
        {
            get
            {
                return (string)GetValue(CaptionProperty);
            }
            set
            {
                SetValue(CaptionProperty, value);
            }
        }

        public string GetText
        {
            get
            {
                return (string)GetValue(GetTextProperty);
            }
            set
            {
                SetValue(GetTextProperty, value);
            }
        }

        public string SetText
        {
            get
            {
                return (string)GetValue(SetTextProperty);
            }
            set
            {
                SetValue(SetTextProperty, value);
            }
        }

        public bool IsGetEnabled
        {
            get
            {
                return (bool)GetValue(IsGetEnabledProperty);
            }
            set
            {
                SetValue(IsGetEnabledProperty, value);
            }
        }

        public bool IsSetEnabled
        {
            get
            {
                return (bool)GetValue(IsSetEnabledProperty);
            }
            set
            {
                SetValue(IsSetEnabledProperty, value);
            }
        }

        public event RoutedEventHandler? SetClick;
        public event RoutedEventHandler? GetClick;

        private void btnSet_Click(object sender, RoutedEventArgs e)
        {
            // The null check skips raising when nothing has subscribed; the sender passed on is
            // the control, not the element that was clicked.
            if (SetClick != null)
                SetClick(this, e);
        }

        private void btnGet_Click(object sender, RoutedEventArgs e)
        {
            if (GetClick != null)
                GetClick(this, e);
        }
    }
}
