namespace Normevex.Core.Model
{
    /// <summary>
    /// Marks a type record whose records the user may add from a view.
    /// </summary>
    public interface IsAddable
    {
    }
}
