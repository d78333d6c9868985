namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// A class which have the properties Width and Height and can be resized
    /// </summary>
    public interface ISizeable
    {
        /// <summary>
        /// Width and Height are doubles, the same type WPF uses for sizes.
        /// </summary>
        double Width { get; set; }
        double Height { get; set; }
    }
}
