/*
 * Holds the ordered plots shown on one page and reconciles them with a new plot list. Update
 * removes plots absent from the new list, then inserts new ones at their positions through
 * InsertPlot, which skips any plot whose Id is already on the page. Number is zero-based and
 * NumberUI exposes it one-based.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Normevex.CoreDisplay.Interfaces;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Client;

namespace Normevex.CoreDisplay.ViewModels
{
    public class Page : ViewModel, IPage
    {
        private readonly ObservableCollection<Plot> plots;

        public Page()
        {
            plots = new ObservableCollection<Plot>();
        }

        protected override void LoadData()
        {
        }

        protected override void ClearData()
        {
        }

        public void ClearPlots()
        {
            UI.Update(() => 
            {
                plots.Clear();
            });
        }

        /// <summary>
        /// Returns the removed plots. Example: page [A, B, C] with new list [B, D] removes A and C,
        /// keeps B at index 0 and inserts D at index 1, giving [B, D]. Membership here uses
        /// Contains, while RemovePlot and InsertPlot compare by Id.
        /// </summary>
        public IEnumerable<Plot> Update(IList<Plot> newPlots)
        {
            var remove = Plots.Where(c => newPlots.Contains(c).Not()).ToList();
            remove.Each(p => RemovePlot(p));

            for (var i = 0; i < newPlots.Count; i++)
            {
                if (!Plots.Contains(newPlots[i]))
                {
                    InsertPlot(i, newPlots[i]);
                }
            }

            return remove;
        }

        public int Number { get; set; }
        /// <summary>
        /// Number 0 shows as 1, and setting NumberUI to 1 stores 0.
        /// </summary>
        public int NumberUI 
        { 
            get { return Number + 1; } 
            set { Number = value - 1; } 
        }

        public IEnumerable<Plot> Plots { get { return plots; } }

        public void RemovePlot(Plot plot)
        {
            var removePlot = plots.FirstOrDefault(p => p.Id == plot.Id);
            if (removePlot != null)
            {
                plots.Remove(removePlot);
            }
        }

        private void InsertPlot(int index, Plot plot)
        {
            // When plots are added through extensions, we don't want to accidently add them multiple times.
            if (!PlotLoadedOnPage(plot.Id))
            {
                plots.Insert(index, plot);
            }
        }

        private bool PlotLoadedOnPage(Guid plotId)
        {
            return plots.FirstOrDefault(p => p.Id == plotId).IsNotNull();
        }

        #region IPage Implementation
        bool IPage.Active
        {
            get { return Active; }
            set { Active = value; }
        }
        #endregion

    }
}
