using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using Autofac;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Model.Meta;
using ProtoBuf;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Domain.CMS
{
    [Serializable]
    [ProtoContract]
    public class SpectrumPreference : Record
    {
        public SpectrumPreference() { }

        /// <summary>
        /// Defaults to FourHundred lines, so a new or unsaved preference already has a usable line
        /// count.
        /// </summary>
        private NumberOfLines numberOfLines = NumberOfLines.FourHundred;

        /// <summary>Defines how many FFT lines will be shown in the spectrum.</summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public NumberOfLines NumberOfLines
        {
            get { return numberOfLines; }
            set { Set(ref numberOfLines, value); }
        }

        /// <summary>Number of lines used in the spectrum.</summary>
        [IgnoreDataMember]
        [ProtoMember(1)]
        public int NumberOfLinesId
        {
            // The enum is stored by its int value under ProtoMember(1), so renumbering
            // NumberOfLines members changes the meaning of saved data.
            get => (int) NumberOfLines;
            // Any int is cast without a check, so an undefined stored value becomes an enum value
            // with no named member.
            set => NumberOfLines = (NumberOfLines) value;
        }

        private WindowingType windowType;

        /// <summary>Defines how signal from time domain is transformed to the frequency domain. Use Hanning windowing for recurring transient events. Use Flat Top for sinusoidal vibrations that rise fast.</summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public WindowingType WindowType
        {
            get { return windowType; }
            set { Set(ref windowType, value); }
        }

        /// <summary>Windowing type used for transformation of signal from the time domain to the frequency domain.</summary>
        [IgnoreDataMember]
        [ProtoMember(2)]
        public int WindowTypeId
        {
            get => (int) WindowType;
            // An undefined stored number falls back to Hanning instead of producing an unnamed
            // enum value; only this Id setter checks, the other Id setters cast as is.
            set => WindowType = (WindowingType) (Enum.IsDefined(typeof(WindowingType), value) ? value : (int) WindowingType.Hanning);
        }

        private bool orderOfRunningSpeed;

        [DataMember]
        [ProtoMember(3)]
        public bool OrderOfRunningSpeed
        {
            get { return orderOfRunningSpeed; }
            set { Set(ref orderOfRunningSpeed, value); }
        }

        /// <summary>
        /// Defaults to TwoFiftySix; the step size between lines is this limit divided by the line
        /// count.
        /// </summary>
        private DisplayLimits displayLimit = DisplayLimits.TwoFiftySix;
        
        /// <summary>Defines the limit of the frequency range from 0 to Limit.
        /// Stepsize, which is the frequency difference between two lines in the spectrum is the Limit value divided by the Number of lines.</summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public DisplayLimits DisplayLimit
        {
            get { return displayLimit; }
            set { Set(ref displayLimit, value); }
        }

        /// <summary>Display limit of showed waveform.</summary>
        [IgnoreDataMember]
        [ProtoMember(4)]
        public int DisplayLimitId
        {
            get => (int) DisplayLimit;
            set => DisplayLimit = (DisplayLimits) value;
        }

        private bool isShowFullSpectrum;

        /// <summary>
        /// Show full spectrum In 3D view.
        /// </summary>
        [DataMember]
        [ProtoMember(5)]
        public bool IsShowFullSpectrum
        {
            get { return isShowFullSpectrum; }
            set { Set(ref isShowFullSpectrum, value); }
        }

        private bool isShowAllWaveforms;

        [DataMember]
        [ProtoMember(7)]
        public bool IsShowAllWaveforms
        {
            get { return isShowAllWaveforms; }
            set { Set(ref isShowAllWaveforms, value); }
        }

        private ThreeDCursorTypes threeDCursorType;

        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public ThreeDCursorTypes ThreeDCursorType
        {
            get { return threeDCursorType; }
            set { Set(ref threeDCursorType, value); }
        }

        [IgnoreDataMember]
        [ProtoMember(8)]
        public int ThreeDCursorTypeId
        {
            get => (int)ThreeDCursorType;
            set => ThreeDCursorType = (ThreeDCursorTypes)value;
        }

        /// <summary>
        /// Only a text view of AsyncTimeSpan for editing; it is excluded from both serializers, so
        /// only the float is persisted.
        /// </summary>
        private String asyncTimeSpanString;

        [IgnoreDataMember]
        [ProtoIgnore]
        [UsedImplicitly]
        public String AsyncTimeSpanString
        {
            // Formatted lazily from the float on first read and cached; it is not refreshed when
            // AsyncTimeSpan is set directly afterwards.
            get { return asyncTimeSpanString ?? (asyncTimeSpanString = asyncTimeSpan.ToString(CultureInfo.CurrentCulture)); }
            set
            {
                // An unchanged value is not parsed again.
                if (!Set(ref asyncTimeSpanString, value))
                    return;

                // Only a decimal point is allowed, so signs, exponents and thousands separators
                // throw FormatException, as does null; the string field is already assigned when
                // that happens.
                AsyncTimeSpan = Single.Parse(value, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture);
            }
        }

        private float asyncTimeSpan;

        [DataMember]
        [ProtoMember(9)]
        public float AsyncTimeSpan
        {
            get { return asyncTimeSpan; }
            set { Set(ref asyncTimeSpan, value); }
        }

        private Default3DViews default3DViews;

        /// <summary>
        /// 3D view default rotation
        /// </summary>
        [DataMember]
        [SubSonicIgnore]
        [ProtoIgnore]
        public Default3DViews ThreeDViewRotation
        {
            get { return default3DViews; }
            set { Set(ref default3DViews, value); }
        }

        /// <summary>Default 3D view rotation.</summary>
        [IgnoreDataMember]
        [ProtoMember(10)]
        public int Default3DViewsId
        {
            get => (int)ThreeDViewRotation;
            set => ThreeDViewRotation = (Default3DViews)value;
        }

        private bool isShowRebMarkers;

        [DataMember]
        [ProtoMember(11)]
        public bool IsShowRebMarkers
        {
            get { return isShowRebMarkers; }
            set { Set(ref isShowRebMarkers, value); }
        }

        protected override IQueryableRecord GetQuery() { return new RecordQuery<SpectrumPreference>(this); }

        /// <summary>
        /// Reads the single stored preference from the Preferences store, or returns defaults when
        /// no store list exists, the store is missing or closed, or nothing is stored.
        /// </summary>
        public static SpectrumPreference GetGlobalPreference()
        {
            SpectrumPreference pref = null;
            IStore store;
            if (All.AllStores != null && All.AllStores.TryGetValue(Stores.Preferences, out store) && store.IsOpen)
                pref = store.All(new SpectrumPreference()).SingleOrDefault();

            return pref ?? new SpectrumPreference();
        }
    }
}
