/*
 * Chart axis that picks tick spacing, label step and label format from the AxisType string, the
 * axis range and the size of its parent. When Maximum, Minimum or AxisType change,
 * OnPropertyChanged sets MajorTickSpacing to range / NumberOfMajorTicks and chooses a format by
 * how large that spacing is. For BodePhaseY and RecipPhase it then calls UpdateScale, which
 * overwrites the spacing with fixed phase steps. A SizeChanged handler also calls UpdateScale,
 * which treats a small parent as a thumbnail and shows fewer labels. Exceptions during the update
 * are logged and swallowed.
 */
using Normevex.Core.Extensions;
using System;
using System.Windows;
using Normevex.Client.CMS.Controls;

namespace Normevex.CoreDisplay.Controls
{
    public class FormatAxis : SafeChartAxis
    {
        /// <summary>
        /// Parent width below 300 counts as a thumbnail for displacement axes. The RecipPhase
        /// branch also reuses this value as a threshold on ActualMaximum, an axis value rather than
        /// a pixel size.
        /// </summary>
        private const double thumbnailSizeThresholdDisplacementWidth = 300;
        private const double thumbnailSizeThresholdBodeHeight = 150;

        /// <summary>
        /// Static, so it is translated once for the type and padded with a space on each side
        /// before being appended to the time formats.
        /// </summary>
        private static string localizedSecondsSymbol = "SecondSymbol".Translate().SpaceAfter().SpaceBefore();

        /// <summary>
        /// Composite format strings used as LabelFormat. The angle variants end in a space so that
        /// a translated degrees word can be appended after the number.
        /// </summary>
        public const string SmallAngleRange = "{0:0.##} ";
        public const string VerySmallAngleRange = "{0:0.####} ";
        public const string AngleRange = "{0:0.##} ";
        public const string LargeAngleRange = "{0:0} ";
        public const string LargeAngleRangeDecimal = "{0:0} ";
	
	public const string SmallRange = "{0:0.##}";
    	public const string LargeRangeDecimal = "{0:0.#}";
	public const string LargeRange = "{0:0}";
	public const string LargeRangeNoDecimal = "{0:0}";
	    	    
        /// <summary>
        /// Instance fields rather than constants because they embed the localized seconds symbol;
        /// the constructor fills them.
        /// </summary>
        public string SmallTimeRange;
        public string VerySmallTimeRange;
        public string TimeRange;
        public string LargeTimeRange;
        public string LargeTimeRangeDecimal;

	    public const string BodePhaseYRange = "{0:0°}";

        public string AxisType
        {
            get => (string)GetValue(AxisTypeProperty);
            set => SetValue(AxisTypeProperty, value);
        }

        public int NumberOfMajorTicks
        {
            get => (int)GetValue(NumberOfMajorTicksProperty);
            set => SetValue(NumberOfMajorTicksProperty, value);
        }

        public string AxisUnit
        {
            get => (string)GetValue(AxisUnitProperty);
            set => SetValue(AxisUnitProperty, value);
        }

        public bool UseIntegerSpacing
        {
            get => (bool)GetValue(UseIntegerSpacingProperty);
            set => SetValue(UseIntegerSpacingProperty, value);
        }

        public FormatAxis()
        {
            SmallTimeRange = SmallRange + localizedSecondsSymbol;
            VerySmallTimeRange = "{0:0.####}" + localizedSecondsSymbol;
            TimeRange =  SmallRange + localizedSecondsSymbol;
            LargeTimeRange =  LargeRange + localizedSecondsSymbol;
            // LargeTimeRangeDecimal is built from LargeRange, so it shows no decimals, the same as
            // LargeTimeRange.
            LargeTimeRangeDecimal = LargeRange + localizedSecondsSymbol;
            // AxisUnit still holds its registered default of null here, and string concatenation
            // treats null as empty, so the initial format is "{0:0.##}".
            LabelFormat = (UseIntegerSpacing ? LargeRange : SmallRange) + AxisUnit;

            AxisUnit = string.Empty;
            // "Displacement" selects the final else branch of UpdateScale and the first format
            // group in OnPropertyChanged.
            AxisType = "Displacement";
            // Thumbnails and full-size charts need different label steps, so the scale is
            // recomputed on every resize.
            this.SizeChanged += FormatAxis_SizeChanged;
        }

        void FormatAxis_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateScale();
        }

        /// <summary>
        /// Sets LabelStep and, for phase axes, MajorTickSpacing. It uses the parent's render size
        /// to detect thumbnails and ActualMaximum to judge the axis range.
        /// </summary>
        void UpdateScale()
        {
            // With no parent the size is zero, so every size check below takes its thumbnail
            // branch.
            var parentSize = Parent == null ? new Size(0, 0) : (Parent as UIElement).RenderSize;
            if (AxisType == "BodePhaseY")
            {
                LabelStep = 2;
                MinimumRange = 90;
                if (ActualMaximum != null)
                {
                    // Example: at a parent height of 150 or more, a maximum of 720 gives ticks
                    // every 45; a maximum of 1080 gives ticks every 180 and a label on every third
                    // tick.
                    var height = (double)ActualMaximum;
                    // Check for thumbnails
                    if (parentSize.Height >= thumbnailSizeThresholdBodeHeight)
                    {
                        if (height <= 730)
                        {
                            MajorTickSpacing = 45;
                        }
                        else
                        {
                            LabelStep = 3;
                            MajorTickSpacing = 180;
                        }
                    }
                    else // is thumbnail
                    {
                        if (height <= 730)
                        {
                            MajorTickSpacing = 90;
                        }
                        else
                        {
                            LabelStep = 3;
                            MajorTickSpacing = 180;
                        }
                    }
                }
                else
                {
                    MajorTickSpacing = 45;
                }
            }
            else if (AxisType == "RecipPhase")
            {
                MajorTickSpacing = 10;
                LabelStep = 1;
                if (ActualMaximum != null)
                {
                    // Example: a maximum of 300 or less keeps ticks every 10, 400 or more gives
                    // 90, and a maximum of 360 falls between and gives 45.
                    var range = (double)ActualMaximum;
                    if (range <= thumbnailSizeThresholdDisplacementWidth)
                    {
                        MajorTickSpacing = 10;
                    }
                    else if (range >= 400)
                    {
                        MajorTickSpacing = 90;
                    }
                    else
                    {
                        LabelStep = 1;
                        MajorTickSpacing = 45;
                    }
                }
            }
            else if (AxisType == "TimeX")
            {
                LabelStep = 2;
            }
            else if (AxisType == "BodeAmplitudeY")
            {
                // Add check for thumbnails
                if (parentSize.Height >= thumbnailSizeThresholdBodeHeight)
                {
                    LabelStep = 1;
                }
                else
                {
                    LabelStep = 2;
                }
            }
            else   // is Displacement Chart
            {
                // A parent at least 300 wide labels every tick; a narrower one labels every second
                // tick.
                if (parentSize.Width >= thumbnailSizeThresholdDisplacementWidth)
                {
                    LabelStep = 1;
                }
                else
                {
                    LabelStep = 2;
                }
            }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // The base call runs first, so Maximum and Minimum already hold their new values
                // when they are read below.
                base.OnPropertyChanged(e);
                bool shouldUpdateMajorTickSpacing =
                e.Property.Name == "Maximum" || e.Property.Name == "Minimum" || e.Property.Name == "AxisType";
                double max = (double)Maximum;
                double min = (double)Minimum;

                // A NaN bound would make the spacing NaN, so the recompute is skipped until both
                // bounds are numbers.
                shouldUpdateMajorTickSpacing &= !double.IsNaN(max);
                shouldUpdateMajorTickSpacing &= !double.IsNaN(min);
                if (shouldUpdateMajorTickSpacing)
                {
                    double range = 0;

                    if (UseSymmetricalScales && IsManualScaled)
                    {
                        // Example: with max 3 and min -5 the axis becomes ±5, the range is 10, and
                        // with the default 3 ticks the spacing is about 3.33.
                        var major = Math.Max(Math.Abs(max), Math.Abs(min));
                        max = major;
                        min = major * -1;
                    }
                    range = max - min;
                    // NumberOfMajorTicks of zero gives an infinite or NaN spacing, because this is
                    // double division and does not throw.
                    MajorTickSpacing = range / NumberOfMajorTicks;
                    MinorTickMarkCount = 4;

                    if (AxisType == "Displacement" || AxisType == "BodeAmplitudeY" || AxisType == "TimeX" || AxisType == "°")
                    {
                        //Change the label display to show relevant data depending on zoom level
                        if (AxisType == "TimeX" || AxisType == "°")
                        {
                            // Example: a 0.05 s range over 5 ticks gives a spacing of exactly
                            // 0.01. That is not below 0.01, so SmallTimeRange with two decimals is
                            // used. Spacings from 1 to 20 also show whole numbers, because both
                            // Decimal variants use "{0:0}".
                            if (MajorTickSpacing < .01)
                            {
                                LabelFormat = (AxisType == "TimeX" ? VerySmallTimeRange : VerySmallAngleRange + "degrees".TranslateGeneratedString());
                            }
                            else if (MajorTickSpacing < 1)
                            {
                                LabelFormat = (AxisType == "TimeX" ? SmallTimeRange : SmallAngleRange + "degrees".TranslateGeneratedString());
                            }
                            else if (MajorTickSpacing > 20)
                            {
                                LabelFormat = (AxisType == "TimeX" ? LargeTimeRange : LargeAngleRange + "degrees".TranslateGeneratedString());
                            }
                            else
                            {
                                LabelFormat = (AxisType == "TimeX" ? LargeTimeRangeDecimal : LargeAngleRangeDecimal + "degrees".TranslateGeneratedString());
                            }
                        }
                        else
			{
			  // Example: a range of 150 over 3 ticks gives a spacing of 50, which falls between 10
			  // and 100 and gives "{0:0.#}" plus the unit. UseIntegerSpacing forces whole numbers
			  // in every band.
			  if(MajorTickSpacing <= 10) 
			  {
			    LabelFormat = (UseIntegerSpacing ? LargeRange : SmallRange) + AxisUnit;
			  }
			  else if(MajorTickSpacing >= 100)
			  {
			    LabelFormat = (UseIntegerSpacing ? LargeRangeNoDecimal : LargeRange) + AxisUnit;
			  }
			  else
			  {
			    LabelFormat = (UseIntegerSpacing ? LargeRangeNoDecimal : LargeRangeDecimal) + AxisUnit;
			  }
			}
                    }
                    else if (AxisType == "BodePhaseY")
                    {
                        LabelFormat = BodePhaseYRange;
                        // Called after the range-based spacing is set, so the fixed phase spacing
                        // replaces it.
                        UpdateScale();
                    }
                    else if (AxisType == "RecipPhase")
                    {
                        LabelFormat = "{0:0}" + AxisUnit;
                        UpdateScale();
                    }
                    else if (AxisType == "BodePhaseX")
                    {
                        LabelFormat = "{0:0}";
                    }
                }
            }
            catch (Exception ex)
            {
                // Swallowing the exception keeps a failed format update from propagating out of
                // the dependency property change.
                ex.Log("format axis update failed");
            }
        }

        /// <summary>
        /// A default of 3 ticks divides the range into thirds.
        /// </summary>
        public static readonly DependencyProperty NumberOfMajorTicksProperty =
    DependencyProperty.Register("NumberOfMajorTicks", typeof(int), typeof(FormatAxis),
    new UIPropertyMetadata(3));

        /// <summary>
        /// Registered default is null, but the constructor sets "Displacement" on every instance.
        /// </summary>
        public static readonly DependencyProperty AxisTypeProperty =
            DependencyProperty.Register("AxisType", typeof(string), typeof(FormatAxis),
    new UIPropertyMetadata(null));

        public static readonly DependencyProperty AxisUnitProperty =
            DependencyProperty.Register("AxisUnit", typeof(string), typeof(FormatAxis),
        new UIPropertyMetadata(null));

        public static readonly DependencyProperty UseIntegerSpacingProperty =
            DependencyProperty.Register("UseIntegerSpacing", typeof(bool), typeof(FormatAxis),
        new UIPropertyMetadata(false));
    }
}
