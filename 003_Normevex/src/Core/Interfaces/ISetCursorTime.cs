namespace Normevex.Core.Interfaces
{
    /// <summary>
    /// The dialog that sets the cursor to a typed-in time (its data context is the time view model).
    /// </summary>
    public interface ISetCursorTime
    {
    }
}
