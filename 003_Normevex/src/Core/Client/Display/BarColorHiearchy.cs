/*
 * Holds a data status flag, the color shown for it and whether it is set.
 */
using System.Windows.Media;
using Normevex.Core.Domain;

namespace Normevex.Core.Client.Display
{
    class BarColorHiearchy
    {
        public DataStatus flag;
        public Color color;
        public bool flagSet;
    }
}
