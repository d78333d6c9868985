/*
 * Reads a channel's orientation angle in degrees from an attribute provider, turning clockwise
 * angles into the matching counter-clockwise angle.
 */
using System;

namespace Normevex.CoreDisplay.DataConverters
{
    using Normevex.Core;
    using Normevex.Core.Domain;
    using Normevex.Core.Interfaces;

    internal class ChannelReader
    {
        private IAttributeProvider provider;

        internal ChannelReader(IAttributeProvider p)
        {
            this.provider = p;
        }

        internal float GetAngle(Guid chanId)
        {
            try
            {
                var orientation = (float)this.provider.GetAttributeValue(Normevex.Core.Model.Guid<Normevex.Core.Interfaces.IAsset>.FromRaw(chanId), "Orientation", DateTime.MinValue);
                var direction = (OrientationDirection)this.provider.GetAttributeValue(Normevex.Core.Model.Guid<Normevex.Core.Interfaces.IAsset>.FromRaw(chanId), "Direction", DateTime.MinValue);

                // For example, clockwise 90 gives 270, and clockwise 0 gives 360 % 360 = 0.
                return direction == OrientationDirection.Clockwise ? (360 - orientation) % 360 : orientation;
            }
            catch (Exception ex)
            {
                Log.AtError(ex.ToString(), "GetChannelAngle");
                // Any failure, such as a missing attribute or a failed cast, is logged and yields
                // 0.
                return 0f;
            }
        }
    }
}
