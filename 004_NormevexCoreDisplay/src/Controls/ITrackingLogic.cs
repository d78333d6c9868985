/*
 * Declares mouse tracking on a trace by time: click, enter and leave each return a data sample,
 * while move returns nothing.
 */
using System;
using Arction.WPF.LightningChartUltimate;
using Normevex.Core.Domain.CMS;

namespace Normevex.CoreDisplay.Controls
{
    public interface ITrackingLogic
    {
        DataSample Click(Trace trace, DateTime new_value);
        DataSample MouseEnter(Trace trace, DateTime time);
        DataSample MouseLeave(Trace trace, DateTime time);
        void MouseMove(Trace trace, DateTime time);
    }
}
