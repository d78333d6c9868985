// Stand-in for the rack connector's data library (SetpointConnector.Data): only the members this
// project calls. Written from its callers.
namespace SetpointConnector.Data
{
    /// <summary>
    /// Named by a using alias (Measurement.cs); no member of it is read.
    /// </summary>
    public static class Constants
    {
    }
}
