/*
 * Bundles a subscriber id, a from/to time window and running and export flags for one event-data
 * request.
 */
using System;
using Normevex.Core.Model;

namespace Normevex.CoreDisplay.DataSources;
public record GetEventDataParameters
{
    public Normevex.Core.Model.Guid<Normevex.Core.Interfaces.IAsset> SubscriberId;
    public DateTime FromTime;
    public DateTime ToTime;
    public bool IsRunning;
    public bool IsExport;
}
