/*
 * Backs the start-here window: it opens and closes that window, switches the application language,
 * and offers two unit presets. Each preset pairs a map of unit ids with a map of axis ranges.
 * ChangeUnits asks the user to confirm, copies the ranges into Tuple form, and hands both maps to
 * the scale-type view model in one BulkUpdate call. The language is parsed from the culture string
 * at construction and changed later through Language or LanguageId.
 */
using Normevex.Client.CMS.Services;
using Normevex.Client.CMS.Windows;
using Normevex.Core.Client;
using Normevex.Core.Client.ViewModels;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Setpoint.Core;
using Setpoint.Core.Domain;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;



namespace Normevex.Client.CMS.ViewModels
{
    public class StartHereViewModel : ViewModel
    {
        #region Fields

        private readonly IAlertUser alertUser;
        private Languages language;
        private readonly ScaleTypePreferenceViewModel scaleTypeViewModel;

        protected override void LoadData() {  }

        protected override void ClearData() {  }

        #endregion Fields

        #region Constructors

        public StartHereViewModel(string nameId, string culture, IAlertUser alertUser, ScaleTypePreferenceViewModel scaleTypeViewModel)
        {
            NameId = nameId;
            this.alertUser = alertUser;
            this.scaleTypeViewModel = scaleTypeViewModel;
            // The field is set directly: the starting culture is neither saved nor announced.
            culture.TryParseLanguage(out language);
            // UseMetricUnits runs the standard-unit preset and UseEnglishUnits the imperial one;
            // every command ignores its parameter.
            ShowWindow = new DelegateCommand<object>(_ => ExecuteShowWindow());
            UseMetricUnits = new DelegateCommand<object>(_ => ExecuteUseStandardUnits());
            UseEnglishUnits = new DelegateCommand<object>(_ => ExecuteUseEnglishUnits());
            CloseWindow = new DelegateCommand<object>(_ => ExecuteCloseWindow());
        }

        /// <summary>
        /// English preset: literal group names as keys, each group's EnglishUnit id as the value.
        /// </summary>
        readonly Dictionary<string, Guid> defaultEnglishUnits = new Dictionary<string, Guid>
        {
            { "Time", Unit.WFTime.EnglishUnit },
            { "OrbitDisplacement", Unit.OrDisp.EnglishUnit },
            { "OrbitVelocity", Unit.OrVel.EnglishUnit },
            { "MainVibration", Unit.VibDisp.EnglishUnit },
            { "RadialVibration", Unit.VibVel.EnglishUnit },
            { "AxialVibration", Unit.VibAcc.EnglishUnit },
            { "RadialBearingLoad", Unit.HtMsr.EnglishUnit },
            { "AxialPosition", Unit.Velocity.EnglishUnit },
            { "ProcessData", Unit.BearTemp.EnglishUnit },
            { "TachometerFrequency", Unit.PrTmSpeed.EnglishUnit },
            { "Stress", Unit.Stress.EnglishUnit }
        };

        /// <summary>
        /// English ranges keyed by unit name, as Min and Max floats; for example PrTmSpeed spans
        /// 500 to 30000.
        /// </summary>
        readonly Dictionary<string, (float Min, float Max)> defaultEnglishRanges =
            new Dictionary<string, (float Min, float Max)>
            {
            {Unit.WFTime.Name, (-0.2f, 0.2f)},
            {Unit.OrDisp.Name, (-50f, 50f)},
            {Unit.OrVel.Name, (-120f, 120f)},
            {Unit.VibDisp.Name, (-2.4f, 2.4f)},
            {Unit.VibVel.Name, (-25f, 25f)},
            {Unit.VibAcc.Name, (-3.9f, 3.9f)},
            {Unit.HtMsr.Name, (-2000f, 2000f)},
            {Unit.Velocity.Name, (-25f, 25f)},
            {Unit.BearTemp.Name, (0f, 2000f)},
            {Unit.PrTmSpeed.Name, (500f, 30000f)},
            {Unit.Stress.Name, (0f, 80000f)}
            };

        /// <summary>
        /// Metric preset: keys come from the group Name properties and values are the StandardUnit
        /// ids.
        /// </summary>
        readonly Dictionary<string, Guid> defaultMetricUnits = new Dictionary<string, Guid>
            {
                { Unit.Time.Name, Unit.WFTime.StandardUnit },
                { Unit.OrbitDisplacement.Name, Unit.OrDisp.StandardUnit },
                { Unit.OrbitVelocity.Name, Unit.OrVel.StandardUnit },
                { Unit.MainVibration.Name, Unit.VibDisp.StandardUnit },
                { Unit.RadialVibration.Name, Unit.VibVel.StandardUnit },
                { Unit.AxialVibration.Name, Unit.VibAcc.StandardUnit },
                { Unit.RadialBearingLoad.Name, Unit.HtMsr.StandardUnit },
                { Unit.AxialPosition.Name, Unit.Velocity.StandardUnit },
                { Unit.ProcessData.Name, Unit.BearTemp.StandardUnit },
                { Unit.TachometerFrequency.Name, Unit.PrTmSpeed.StandardUnit },
                { Unit.Stress.Name, Unit.Stress.StandardUnit }
            
            };

        /// <summary>
        /// Metric ranges keyed like the English ones, for example PrTmSpeed 100 to 12000 and Stress
        /// 0 to 500000.
        /// </summary>
        readonly Dictionary<string, (float Min, float Max)> defaultMetricRanges =
            new Dictionary<string, (float Min, float Max)>
            {
                {Unit.WFTime.Name, (-5f, 5f)},
                {Unit.OrDisp.Name, (-1f, 1f)},
                {Unit.OrVel.Name, (-3f, 3f)},
                {Unit.VibDisp.Name, (-0.1f, 0.1f)},
                {Unit.VibVel.Name, (-1f, 1f)},
                {Unit.VibAcc.Name, (-10f, 10f)},
                {Unit.HtMsr.Name, (-50f, 50f)},
                {Unit.Velocity.Name, (-1000f, 1000f)},
                {Unit.BearTemp.Name, (0f, 1000f)},
                {Unit.PrTmSpeed.Name, (100f, 12000f)},
                {Unit.Stress.Name, (0f, 500000f)}
            };

        #endregion Constructors

        #region Properties

        public ICommand ShowWindow { get; }

        public ICommand UseMetricUnits { get; }

        public ICommand UseEnglishUnits { get; }

        public ICommand CloseWindow { get; }
        public Languages Language
        {
            get => language;
            set
            {
                // UpdateCulture is called even when Set finds the value unchanged, since Set's
                // result is not checked. The message appears only once the main control is a
                // loaded Window, so earlier changes are silent.
                Set(ref language, value);
                App.UpdateCulture(value);

                if(UI.MainControl is Window  { IsLoaded: true })
                {
                    UI.ShowMessage(Strings.StartHereLangaugeSelectedMessage,
                        MessageBoxImage.Asterisk,
                        Strings.StartHereLangaugeSelectedTitle);
                }
            }
        }

        /// <summary>
        /// Integer view of Language whose setter casts and goes through Language, so it gets the
        /// same culture update and message; setting 1 selects the Languages member with value 1.
        /// </summary>
        public int LanguageId
        {
            get => (int)Language;
            set => Language = (Languages)value;
        }

        #endregion Properties

        #region Void methods

        private void ExecuteShowWindow()
        {
            // Passes this view model to the window shown for IStartHereWindow.
            UI.Show<IStartHereWindow>(this);
        }
          
        private void ExecuteUseStandardUnits()
        {
            ChangeUnits(Strings.StartHereUseStandardUnitsMessage, Strings.StartHereUseStandardUnitsCaption, defaultMetricUnits, defaultMetricRanges);
        }

        private void ExecuteUseEnglishUnits()
        {
            ChangeUnits(Strings.StartHereUseImperialUnitsMessage, Strings.StartHereUseImperialUnitsCaption, defaultEnglishUnits, defaultEnglishRanges);
        }
        /// <summary>
        /// Nothing changes unless the user answers Yes; any other answer returns early.
        /// </summary>
        private void ChangeUnits( string translatedMessage,string translatedCaption, IDictionary<string, Guid> defaultUnits, IDictionary<string, (float Min, float Max)> defaultRanges)
        {
            var result = alertUser.ShowMessage(translatedMessage, translatedCaption,
                MessageBoxButton.YesNo);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Each (Min, Max) value tuple is copied into a Tuple<float, float>, the form
            // BulkUpdate takes, with keys kept as they are; for example (-5, 5) becomes Tuple(-5,
            // 5).
            var convertedDefaultRanges = new Dictionary<string, Tuple<float, float>>();

            foreach (var item in defaultRanges)
            {
                convertedDefaultRanges[item.Key] = new Tuple<float, float>(item.Value.Min, item.Value.Max);
            }

            // Units and ranges reach the scale-type view model together in a single call.
            scaleTypeViewModel.BulkUpdate(defaultUnits, convertedDefaultRanges);
        }
        private static void ExecuteCloseWindow()
        {
            // Closes the start-here dialog with false as its result.
            UI.CloseDialog<IStartHereWindow>(false);
        }
        #endregion Void methods
    }
}
