namespace Normevex.Client.CMS.Windows
{
    /// <summary>
    /// Dialog that edits the configuration of an asset; UI.CloseDialog finds it by this type.
    /// </summary>
    public interface IAssetConfigWindow
    {
    }
}
