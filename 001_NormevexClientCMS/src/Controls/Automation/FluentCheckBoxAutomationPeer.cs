/*
 * Adds an extra automation child for a Fluent check box's inner grid, reported with class
 * "WrappedCheckBox", after the standard check-box children. RawAutomationPeer calls
 * TryGetInnerGrid first and builds this peer only when a grid is found.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Controls.Automation
{
    public class FluentCheckBoxAutomationPeer : CheckBoxAutomationPeer
    {
        private readonly Grid innerGrid;

        public FluentCheckBoxAutomationPeer([NotNull] Fluent.CheckBox owner, [NotNull] Grid innerGrid) : base(owner)
        {
            this.innerGrid = innerGrid;
        }

        protected override List<AutomationPeer> GetChildrenCore()
        {
            // The base result can be null when there are no children. Starting a fresh list keeps
            // the added grid peer reported in that case.
            var result = base.GetChildrenCore() ?? new List<AutomationPeer>();
            result.Add(new CustomAutomationPeer(innerGrid, "WrappedCheckBox"));
            return result;
        }

        /// <summary>
        /// Searches exactly two levels of the visual tree and returns the first Grid that is a
        /// direct child of a Grid child of the check box. An unapplied template has no visual
        /// children and yields false.
        /// </summary>
        public static Boolean TryGetInnerGrid(Fluent.CheckBox checkBox, out Grid resultGrid)
        {
            for (Int32 i = 0; i < VisualTreeHelper.GetChildrenCount(checkBox); i++)
            {
                if (VisualTreeHelper.GetChild(checkBox, i) is Grid grid)
                {
                    for (Int32 j = 0; j < VisualTreeHelper.GetChildrenCount(grid); j++)
                    {
                        if (VisualTreeHelper.GetChild(grid, j) is Grid innerGrid)
                        {
                            resultGrid = innerGrid;
                            return true;
                        }
                    }
                }
            }
            resultGrid = null;
            return false;
        }
    }
}
