/*
 * Pairs a DataStatus value with a Color and a FlagSet bool, held as three public fields.
 */
using Normevex.Core.Domain;
using System.Windows.Media;

namespace Normevex.Core.Client.Display
{
  internal class BarColorHierarchy
  {
    #region fields

    public DataStatus Flag;
    public Color Color;
    public bool FlagSet;

    #endregion fields
  }
}
