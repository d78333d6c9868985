/*
 * Holds a serializable zoom factor with minimum and maximum bounds.
 */
using System;

namespace Setpoint.Core.Domain.CMS
{
    [Serializable]
    public class AxisZoom
    {
        public double Factor;
        public double Max;
        public double Min;
    }
}
