/*
 * Exposes a position both as separate X and Y doubles and as a WPF Point.
 */
using System.Windows;
namespace Normevex.Core.Interfaces
{
    public interface ILocatable
    {
        double X { get; set; }
        double Y { get; set; }
        Point Location { get; set; }
    }
}
