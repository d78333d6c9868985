/*
 * Filters a preference store down to the ControlPreference records whose PreferenceType is one of
 * the '|'-separated names in the category given at construction, and exposes them by name through
 * a case-insensitive indexer. The Add command stores a new "TraceColor" preference under the first
 * of those names. After items load or an update completes, the indexer's bindings are signalled
 * again so looked-up values refresh. PlotTypeMap and ArgumentMap are fixed tables from plot types
 * and argument keys to display text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.ViewModels
{
   public class ControlPreferenceViewModel
      : ViewModel<ControlPreference>
   {
      public const string ControlPreferenceViewModelNameId 
         = "ControlPreference";

      public const string Measurements = "ControlPreferenceMeasurement";
      public const string Plots = "ControlPreferencePlot";
      public const string HiddenPlots = "ControlPreferenceHiddenPlot";
      public const string PlotAttributes = "ControlPreferencePlotAttribute";
      public const string TransientFilters = "ControlPreferenceFilter";

      /// <summary>
      /// Shared lookup from each listed plot type to its display text; a plot type not listed here
      /// has no entry.
      /// </summary>
      public static readonly IDictionary<PlotTypes, string> PlotTypeMap
         = new Dictionary<PlotTypes, string> {
            {PlotTypes.Orbit, "Orbit"},
            {PlotTypes.Time, "Time"},
            {PlotTypes.Trend, "Trend"},
            {PlotTypes.Bode, "Bode"},
            {PlotTypes.Polar, "Polar"},
            {PlotTypes.ShaftCenterline, "Shaft Centerline"},
            {PlotTypes.Spectrum, "Spectrum"},
            {PlotTypes.Waterfall, "Waterfall"},
            {PlotTypes.Cascade, "Cascade"},
            {PlotTypes.DataTable, "DataTable"},
            {PlotTypes.RecipCrankAngle, "RecipCrankAngle"},
            {PlotTypes.RecipDisplacedVolume, "RecipDisplacedVolume"},
            {PlotTypes.RecipRodPosition, "RecipRodPosition"},
            {PlotTypes.References, "References"},
            {PlotTypes.AlarmEvents, "Alarm Events"},
            {PlotTypes.SystemEvents, "System Events"},
            {PlotTypes.Bargraph, "Bargraph"},
            {PlotTypes.Timeline, "Timeline"},
            {PlotTypes.Zoom, "Zoom"},
            {PlotTypes.ReferenceDataTable, "Reference Data Table"},
            {PlotTypes.XyPlot, "XYPlot"},
            {PlotTypes.Interestingness,"Interestingness"},
            {PlotTypes.Compensated , "Compensated"},
            {PlotTypes.Filter, "Filtered"},
            {PlotTypes.Integrate, "Integrated"},
            {PlotTypes.Asynchronous, "Asynchronous"},
            {PlotTypes.AirGap, "AirGap" },
            {PlotTypes.RotorProfile, "RotorProfile" },
            {PlotTypes.StatorProfile, "StatorProfile" }
         };


      public ICommand Add { get; set; }

      /// <summary>
      /// Reads and writes the same field the filter and the Add command use, so setting it changes
      /// both which preferences match and the type given to new ones.
      /// </summary>
      public string Category
      {
         get { return category; }
         set { category = value; }
      }

      /// <summary>
      /// Per-instance table from argument keys to the display text of the matching plot or option.
      /// </summary>
      public readonly IDictionary<string, string> ArgumentMap
         = new Dictionary<string, string> {
            {"ShowOrbit", "Orbit"},
            {"ShowTime", "Time"},
            {"ShowTrend", "Trend"},
            {"ShowBode", "Bode"},
            {"ShowPolar", "Polar"},
            {"ShowShaftCenterline", "Shaft Centerline"},
            {"ShowSpectrum", "Spectrum"},
            {"ShowWaterfall", "Waterfall"},
            {"ShowCascade", "Cascade"},
            {"ShowDataTable", "DataTable"},
            {"ShowRecip", "Recip"},
            {"IsCompensated", "Compensated"},
            {"IsFiltered", "Filtered"},
            {"IsFullSpectrum", "Full Spectrum"},
            {"IsIntegrated", "Integrated"},
            {"ShowAirGap", "AirGap"}
         };

      private string category = "";

      #region Constructors

      public ControlPreferenceViewModel(
         IStore preferenceStore, string nameId, string preferenceType
      ) : base(nameId, preferenceStore)
      {
         EnableEditsAndUpdates = true;
         // The category may name several types separated by '|', for example "Trend | Bode".
         category = preferenceType;

         where = WhereIsOfPreferenceType;
         // The command can always execute.
         Add = new DelegateCommand<string>(
            s => true, 
            s => {
               // Only the part before the first '|' becomes the new record's type: "Trend | Bode"
               // gives barIndex 6 and outCategory "Trend". A category with no bar is used whole.
               int barIndex = Category.IndexOf( '|' );
               string outCategory
                  = (barIndex < 0) ? category : category.Substring( 0, barIndex ).Trim();

               // Each call adds a fresh record with a new Guid, so repeated use yields several
               // "TraceColor" entries of the same type.
               Store.Add(
                  new ControlPreference {
                     Id = System.Guid.NewGuid(),
                     Name = "TraceColor",
                     PreferenceType = outCategory,
                     Value = 0x0F0F0FFFL
                  } );
            } );

      }
      #endregion

      /// <summary>
      /// Compares names after ToUpper, so "tracecolor" finds "TraceColor". Returns the first match,
      /// or null when none exists.
      /// </summary>
      public ControlPreference this[string key]
      {
         get {
            return Items
               .OfType<ControlPreference>()
               .FirstOrDefault( cp => cp.Name.ToUpper() == key.ToUpper() );
         }
      }

      protected override void OnUpdateComplete()
      {
         base.OnUpdateComplete();
         // "Item[]" is the property name WPF bindings use for an indexer, so bindings such as
         // [TraceColor] read their values again.
         Notify( "Item[]" );
      }

      protected override void OnItemsLoaded()
      {
         base.OnItemsLoaded();
         Notify( "Item[]" );
      }

      /// <summary>
      /// Each piece is trimmed and then compared exactly and case-sensitively. With category
      /// "Trend|Bode ", a preference of type "Bode" passes and one of type "bode" does not. When
      /// category IsNullOrEmpty reports true, every preference is accepted.
      /// </summary>
      protected virtual bool WhereIsOfPreferenceType(
         ControlPreference controlPref, string alias
      )
      {
         var pieces = category.Split( new[] {'|'} );
         bool isMatch = false;

         foreach( var piece in pieces )
         {
            if( piece.Trim() == controlPref.PreferenceType )
            {
               isMatch = true;
               break;
            }
         }

         return isMatch || category.IsNullOrEmpty();
      }
   }
}
