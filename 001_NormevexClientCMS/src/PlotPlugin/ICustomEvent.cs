namespace Normevex.Client.CMS.PlotPlugin
{
    /// <summary>
    /// Interface for events editing
    /// </summary>
    public interface ICustomEvent
    {
        /// <summary>
        /// Cancel customized events or not
        /// </summary>
        bool Cancel { get; set; }
    }
}
