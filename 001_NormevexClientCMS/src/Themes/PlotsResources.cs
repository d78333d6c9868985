/*
 * Declares a resource dictionary subclass that adds no members of its own.
 */
using System.Windows;

namespace Normevex.Client.CMS.Themes
{
    class PlotsResources : ResourceDictionary
    {
    }
}
