/*
 * Declares a disposable cursor that is drawn, moved by pole index, and reports its values as
 * labels.
 */
using System;
using System.Collections.Generic;
using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.Controls.ThreeD
{
    public interface IHydroCursor : IDisposable
    {
        IEnumerable<ChartValueDisplay> GetCurrentPosition();
        void Draw();
        void Move(int pole);
    }
}
