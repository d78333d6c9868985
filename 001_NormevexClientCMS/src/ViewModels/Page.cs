/*
 * Holds the ordered plots of one page and brings that collection in line with a new list. Update
 * removes plots that are missing from the new list. It then walks the new list, inserting plots it
 * doesn't hold yet and moving the ones it holds into place. A plot is found by equality first and
 * by Id second. Number is zero-based, and NumberUI shows it one-based. LoadData and ClearData do
 * nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Startup = Normevex.Core.Client.Startup;
using System.Windows.Threading;


namespace Normevex.Client.CMS.ViewModels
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
            // Clearing goes through UI.Update, while Update and RemovePlot change the collection
            // directly.
            UI.Update(() => plots.Clear());
        }

        public IEnumerable<Plot> Update(IList<Plot> newPlots)
        {
            // Contains here uses the plot type's equality; the removed plots are also returned to
            // the caller.
            var toRemove = Plots.Where(c => !newPlots.Contains(c)).ToList();
            toRemove.Each(RemovePlot);

            // Example: current [A,B,C] and new [C,A]. B is removed, leaving [A,C]. At i=0, C is
            // found at 1 and moved to 0, giving [C,A]. At i=1, A is already in place.
            for (var i = 0; i < newPlots.Count; i++)
            {
                var gi = GetPlotIndex(newPlots[i]);
                if (gi == -1)
                {
                    plots.Insert(i, newPlots[i]);
                }
                else if (gi != i)
                {
                    plots.Move(gi, i); // Keeps the control so no reinit needed
                }
            }

            return toRemove;
        }

        public int Number { get; set; }

        public int NumberUI
        {
            get { return Number + 1; }
            // Setting NumberUI to 1 stores a Number of 0.
            set { Number = value - 1; }
        }

        public IEnumerable<Plot> Plots => plots;

        public void RemovePlot(Plot plot)
        {
            // The match is by Id, so a different instance with the same Id removes the stored
            // plot.
            var current = plots.FirstOrDefault(p => p.Id == plot.Id);
            if (current != null)
            {
                plots.Remove(current);
            }
        }

        private int GetPlotIndex(Plot plot)
        {
            // A match by equality is tried first and a match by Id second; -1 means neither was
            // found.
            var pi = plots.IndexOf(plot);
            if (pi != -1)
            {
                return pi;
            }

            var cp = plots.FirstOrDefault(p => p.Id == plot.Id);
            if (cp == null)
            {
                return -1;
            }
            return plots.IndexOf(cp);
        }

        /// <summary>
        /// The explicit interface member reads and writes the inherited Active property.
        /// </summary>
        bool IPage.Active
        {
            get { return Active; }
            set { Active = value; }
        }
    }
}
