/*
 * Serializable record tying a product id and version to a first-run time, which defaults to
 * DateTime.MinValue.
 */
using System;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.ViewModels.Trial
{
    [Serializable]
    record ProductData(
        [UsedImplicitly] ProductId Id,
        [UsedImplicitly] ProductVersion Version,
        [UsedImplicitly] DateTime FirstRun = default
    );
}
