/*
 * Reads a channel's "Orientation" angle and "Direction" from the attribute provider and turns a
 * counterclockwise angle into its clockwise equivalent. Any exception is logged and the angle
 * becomes 0.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using System;
using Normevex.Core.Domain.DataRecords;

namespace Normevex.Client.CMS.DataConverters
{
    internal static class AttributeProviderExtensions
    {
        internal static float GetAngle(this IAttributeProvider provider, Guid<IAsset> chanId)
        {
            try
            {
                // chanId is a by-value parameter, so it can be passed by ref here.
                var channelAngle =
                    provider.GetAttributeValueOrDefault<float>(ref chanId, "Orientation");

                var direction =
                    provider.GetAttributeValueOrDefault<OrientationDirection>(ref chanId, "Direction");

                // The modulo keeps results in 0 to 359 for inputs from 0 to 360: both 0 and 360
                // give 0, and 90 gives 270.
                var processedAngle = direction == OrientationDirection.Counterclockwise
                    ? (360 - channelAngle) % 360
                    : channelAngle;

                return processedAngle;
            }
            catch (Exception e)
            {
                Log.AtError(e.ToString(), "GetChannelAngle");
                return 0;
            }
        }
    }
}
