// Stand-in for the Fluent ribbon library: only the members this project calls. Written from its callers.
namespace Fluent
{
    using System.Globalization;

    /// <summary>
    /// A ribbon control with a header (its caption).
    /// </summary>
    public interface IHeaderedControl
    {
        object Header { get; set; }
    }

    /// <summary>
    /// A ribbon control that can put a copy of itself on the quick access toolbar.
    /// </summary>
    public interface IQuickAccessItemProvider
    {
        /// <summary>
        /// Makes the copy shown on the quick access toolbar.
        /// </summary>
        System.Windows.FrameworkElement CreateQuickAccessItem();
    }

    /// <summary>
    /// How large a ribbon control is drawn.
    /// </summary>
    public enum RibbonControlSize
    {
        Small,
        Middle,
        Large,
    }

    /// <summary>
    /// The culture the ribbon's own texts are shown in.
    /// </summary>
    public class RibbonLocalization
    {
        private static readonly RibbonLocalization current = new RibbonLocalization();

        public static RibbonLocalization Current
        {
            get { return current; }
        }

        public CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;
    }
}
