/*
 * Declares the contract a plot-hosting view model implements and a set of string identifiers for
 * named views.
 */
using System.Collections.Generic;
using System.Windows;
using Normevex.Core.Domain.CMS;
using Normevex.Client.CMS.PlotPlugin;

namespace Normevex.CoreDisplay.ViewModels
{
    /// <summary>
    /// DataUpdateStarting and DataUpdateComplete are paired notifications around a data update;
    /// Start hands over the plot plugin.
    /// </summary>
    public interface IPlotContext
    {
        string NameId { get; set; }
        void SetContextIds(List<Plot> updatedContextIds);
        void Start(Plugin plugin);
        void DataUpdateStarting();
        void DataUpdateComplete();
    }

    public static class ViewModelDefinitions
    {
        #region fields

        /// <summary>
        /// Some values contain spaces, such as Job Listing, so refer to the constant rather than
        /// retyping the text.
        /// </summary>
        public const string TimelineId = "Time";
        public const string PlotsId = "Plots";
        public const string EventFrameId = "EventFrame";
        public const string EventFrameReferencesId = "EventFrameReferences";
        public const string ReportId = "Report";
        public const string MagnifyId = "Magnify";
        public const string BreadCrumbId = "BreadCrumb";
        public const string HomeId = "Home";
        public const string JobListingId = "Job Listing";
        public const string Menu = "Menu Listing";

        #endregion
    }
}
