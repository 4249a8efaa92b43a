/*
 * Holds a colour scale's fixed colours and settings together with a range that is either automatic
 * or manual. The automatic range is fed in through UpdateAutoMinAndMax, and the manual one is set
 * through a dialog. Every change goes through Update, which rebuilds the FloatColorMap for the
 * range in effect and a matching horizontal gradient brush, then announces them. Configure opens a
 * nested dialog view model that validates typed bounds before they are applied.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using TACLibrary;
using TACResources.ViewModels;

namespace TACResources.ColorScale
{
    /// <summary>
    /// A colour scale over float values: its current <see cref="ColorMap"/>, the range it spans (automatic,
    /// from the data, or set by the user through <see cref="ConfigureCommand"/>) and the gradient its view shows.
    /// </summary>
    public class FloatColorScaleVM : BaseVM
    {
        private readonly Color _low;
        private readonly Color _mid;
        private readonly Color _high;
        private readonly float _midPosition;
        private readonly bool _useMidColor;
        private readonly bool _useLogScale;
        /// <summary>
        /// The automatic and manual pairs are kept apart, so switching modes brings back the other
        /// pair unchanged; Min and Max choose by _isAuto.
        /// </summary>
        private bool _isAuto;
        private float _autoMin;
        private float _autoMax;
        private float _min;
        private float _max;

        /// <param name="isReversed">Swap the low and high colours.</param>
        public FloatColorScaleVM(Color lowColor, Color midColor, Color highColor, float midPosition, bool useMidColor, bool useLogScale,
            bool isAuto, float autoMin, float autoMax, float min, float max, bool isReversed)
        {
            _low = isReversed ? highColor : lowColor;
            _mid = midColor;
            _high = isReversed ? lowColor : highColor;
            // Reversing swaps the end colours and mirrors the mid position, so a mid at 0.3 moves
            // to 0.7 and stays 0.3 away from the original low colour.
            _midPosition = isReversed ? 1 - midPosition : midPosition;
            _useMidColor = useMidColor;
            _useLogScale = useLogScale;
            _isAuto = isAuto;
            _autoMin = autoMin;
            _autoMax = autoMax;
            _min = min;
            _max = max;
            ConfigureCommand = new GenericCommand(Configure);
            Update();
        }

        public ICommand ConfigureCommand { get; private set; }

        public FloatColorMap ColorMap { get; private set; }

        /// <summary>The gradient from low to high, for the view.</summary>
        public Brush ScaleBrush { get; private set; }

        public bool IsAuto
        {
            get { return _isAuto; }
        }

        public float Min
        {
            get { return _isAuto ? _autoMin : _min; }
        }

        public float Max
        {
            get { return _isAuto ? _autoMax : _max; }
        }

        /// <summary>
        /// Only the automatic pair changes here, so while the manual range is in effect the rebuilt
        /// map spans the same range as before.
        /// </summary>
        public void UpdateAutoMinAndMax(float min, float max)
        {
            _autoMin = min;
            _autoMax = max;
            Update();
        }

        private void SetRange(bool isAuto, float min, float max)
        {
            _isAuto = isAuto;
            _min = min;
            _max = max;
            Update();
        }

        private void Update()
        {
            // A new map is built on each update rather than changed in place, so anyone holding
            // the previous map keeps its old range.
            ColorMap = new FloatColorMap(_low, _mid, _high, _midPosition, _useMidColor, _useLogScale, Min, Max);

            LinearGradientBrush brush = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
            brush.GradientStops.Add(new GradientStop(_low, 0));
            if (_useMidColor)
                brush.GradientStops.Add(new GradientStop(_mid, _midPosition));
            brush.GradientStops.Add(new GradientStop(_high, 1));
            // Freezing makes the brush read-only, which lets WPF use it from other threads without
            // change tracking.
            brush.Freeze();
            ScaleBrush = brush;

            // All five names are raised because callers may have changed IsAuto and the range
            // before calling Update.
            OnPropertyChanged(nameof(ColorMap), nameof(ScaleBrush), nameof(IsAuto), nameof(Min), nameof(Max));
        }

        private void Configure()
        {
            using (RangeDialogVM dialog = new RangeDialogVM(this))
            {
                // The range is applied only on a true dialog result, and the dialog's doubles are
                // narrowed to float.
                if (dialog.ShowDialog() == true)
                    SetRange(dialog.IsAuto, (float)dialog.MinValue, (float)dialog.MaxValue);
            }
        }

        /// <summary>Asks for automatic range or a manual min and max.</summary>
        private class RangeDialogVM : DialogVM
        {
            private readonly bool _positiveOnly;

            public RangeDialogVM(FloatColorScaleVM scale)
                : base("Color Scale", new Size(300, 200), new DialogWindowOptions(DialogButton.OKCancel))
            {
                _positiveOnly = scale._useLogScale;
                IsAuto = scale.IsAuto;
                // The fields start from the manual pair even when automatic mode is on, so
                // unticking the box offers the last manual range.
                MinValue = scale._min;
                MaxValue = scale._max;
                MinText = scale._min.ToString(Utils.EnglishCulture);
                MaxText = scale._max.ToString(Utils.EnglishCulture);
            }

            public bool IsAuto { get; set; }
            public string MinText { get; set; }
            public string MaxText { get; set; }
            public double MinValue { get; private set; }
            public double MaxValue { get; private set; }

            public override void OnWindowClosing(CancelEventArgs e)
            {
                // Validation runs only when the dialog closes with a true result. Bad input blocks
                // closing only in manual mode. With automatic mode ticked the dialog still closes,
                // and MinValue and MaxValue keep the manual pair from the constructor. For
                // example, min 5 and max 2 leave the old manual range unchanged.
                if (DialogResult == true)
                {
                    double? min = Utils.ParseDouble_EN(MinText);
                    double? max = Utils.ParseDouble_EN(MaxText);
                    string error = null;
                    // Checks run in order: missing numbers, then order (equal bounds also fail),
                    // then positivity on log scales. Only the first problem found is reported.
                    if (min == null || max == null)
                        error = "Please enter numbers for the minimum and the maximum.";
                    else if (min >= max)
                        error = "The minimum must be less than the maximum.";
                    else if (_positiveOnly && min <= 0)
                        error = "The minimum must be greater than 0 on a log scale.";

                    if (error == null)
                    {
                        MinValue = min.Value;
                        MaxValue = max.Value;
                    }
                    else if (!IsAuto)
                    {
                        DialogService.Instance.ShowMessage(error, Title);
                        // Cancelling the close keeps the dialog open for correction after the
                        // message.
                        e.Cancel = true;
                        return;
                    }
                }
                base.OnWindowClosing(e);
            }

            protected override FrameworkElement CreateNewView()
            {
                StackPanel panel = new StackPanel { Margin = new Thickness(8) };
                CheckBox auto = new CheckBox { Content = "Automatic range", Margin = new Thickness(0, 0, 0, 8) };
                auto.SetBinding(CheckBox.IsCheckedProperty, nameof(IsAuto));
                panel.Children.Add(auto);
                AddField(panel, "Minimum:", nameof(MinText));
                AddField(panel, "Maximum:", nameof(MaxText));
                return panel;
            }

            private static void AddField(Panel panel, string label, string path)
            {
                DockPanel row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                row.Children.Add(new TextBlock { Text = label, Width = 70, VerticalAlignment = VerticalAlignment.Center });
                TextBox box = new TextBox();
                // Updating the source on each keystroke keeps the text properties current even if
                // the dialog closes before the box loses focus.
                box.SetBinding(TextBox.TextProperty, new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
                row.Children.Add(box);
                panel.Children.Add(row);
            }
        }
    }
}
