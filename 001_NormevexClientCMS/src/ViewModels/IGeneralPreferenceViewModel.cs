using Normevex.Core.Domain.CMS;

namespace Normevex.Client.CMS.ViewModels
{
    /// <summary>
    /// Interface for edit preferences forms.
    /// </summary>
    public interface IGeneralPreferenceViewModel 
    {
        /// <summary>
        /// Gets the global preference.
        /// </summary>
        /// <value>The global preference.</value>
        GeneralPreference GlobalPreference { get; }
    }
}
