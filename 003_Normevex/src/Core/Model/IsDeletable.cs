namespace Normevex.Core.Model
{
    /// <summary>
    /// Marks a record that the user may delete from a view.
    /// </summary>
    public interface IsDeletable
    {
    }
}
