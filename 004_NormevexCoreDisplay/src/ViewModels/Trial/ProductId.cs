/*
 * Serializable record wrapping the string used as the product's registry subkey.
 */
using Normevex.Core.Extensions;
using System;

namespace Normevex.CoreDisplay.ViewModels.Trial
{
    [Serializable]
    record ProductId(
        [UsedImplicitly] string Id
    );
}
