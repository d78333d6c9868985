/*
 * Serializable record wrapping a product version string that is compared against the stored
 * version.
 */
using System;

namespace Normevex.CoreDisplay.ViewModels.Trial
{
    [Serializable]
    record ProductVersion(string Version);
}
