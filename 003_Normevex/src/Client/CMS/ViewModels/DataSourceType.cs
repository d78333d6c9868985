namespace Normevex.Client.CMS.ViewModels
{
    /// <summary>
    /// This enum is used in checking the data source in methods which require known data sources for a CMS
    /// </summary>
    public enum DataSourceType
    {
        /// <summary>
        /// None marks a CMS with no known data source.
        /// </summary>
        None,
        Pi,
        Xc,
        Hd,
        CmsFile,
        CmsDb
    }
}
