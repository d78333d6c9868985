/*
 * Implements ITraceFactory for rod position scalar plots by holding two scalar factories, one
 * fixed to the horizontal (X) axis and one to the vertical (Y). CreateTraces accepts only a throw
 * location. For each child of the throw, it looks up the horizontal and vertical channel locations
 * by template. For each selected channel, it asks the matching factory for a trace and then
 * overwrites that trace's asset, point and title fields. Any location that is not a throw gets an
 * empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Client.CMS.DataConverters;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.CoreDisplay.Factory.Traces;
using Trace = Normevex.Core.Domain.CMS.Trace;

namespace Normevex.Client.CMS.PlotFactory.Traces
{
    /// <summary>
    /// Produces horizontal and vertical rod position traces
    /// </summary>
    public class RodPositionScalarTracesFactory: ITraceFactory
    {
        #region Construction
        public RodPositionScalarTracesFactory(IProvider provider)
        {
            // Both factories are built once and reused on every call; the name ids "Horizontal"
            // and "Vertical" label the two axes.
            this.horizontalTraceFactory = new RodPositionScalarTraceFactory(provider, PlotTypes.RodPositionScalar, OrbitTraceTypes.X, "Horizontal");
            this.verticalTraceFactory = new RodPositionScalarTraceFactory(provider, PlotTypes.RodPositionScalar, OrbitTraceTypes.Y, "Vertical");
        }
        #endregion

        #region ITraceFactory

        public IEnumerable<Trace> CreateTraces(Location recipThrow, ScaleType xScaleType)
        {
            var res = new List<Trace>();
            if(recipThrow.AssetType != NormevexAFElementType.Throw)
                return res;
            foreach (var child in recipThrow.ChildLocations)
            {
                // FirstOrDefault takes the first child whose template mentions the channel
                // property, or null when none does, so a child without a channel of one kind
                // produces nothing for that kind.
                var horizontalLocation = child.ChildLocations.FirstOrDefault(c => c.Template.Contains("HorizontalChannelIdProperty"));
                var verticalLocation = child.ChildLocations.FirstOrDefault(c => c.Template.Contains("VerticalChannelIdProperty"));
                if (horizontalLocation != null && horizontalLocation.IsSelected)
                {
                    // Both channel locations go to Create, so the partner argument may be null
                    // when this child has no vertical channel.
                    var horizontalTrace = horizontalTraceFactory.Create(PlotTypes.RodPositionOrbit, child, horizontalLocation, verticalLocation, null);
                    // Asset name and path come from the throw, not from the child, while point id
                    // and title come from the channel location.
                    horizontalTrace.AssetName = recipThrow.Name;
                    horizontalTrace.AssetPath = recipThrow.NameAndPath;
                    horizontalTrace.PointId = horizontalLocation.AssetId;
                    horizontalTrace.TraceTitle = horizontalLocation.Name;
                    res.Append(horizontalTrace);

                }
                if (verticalLocation != null && verticalLocation.IsSelected)
                {
                    var verticalTrace = verticalTraceFactory.Create(PlotTypes.RodPositionOrbit, child, horizontalLocation, verticalLocation, null);
                    verticalTrace.AssetName = recipThrow.Name;
                    verticalTrace.AssetPath = recipThrow.NameAndPath;
                    verticalTrace.PointId = verticalLocation.AssetId;
                    verticalTrace.TraceTitle = verticalLocation.Name;
                    res.Append(verticalTrace);

                }
            }
            return res;
        }
        #endregion

        // ReSharper disable once InconsistentNaming
        private readonly RodPositionScalarTraceFactory horizontalTraceFactory;
        // ReSharper disable once InconsistentNaming
        private readonly RodPositionScalarTraceFactory verticalTraceFactory;
    }
}
