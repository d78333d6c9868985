namespace Normevex.Core.Model
{
    /// <summary>
    /// A rule on a record property; Validate returns an empty string when the value passes,
    /// otherwise the message.
    /// </summary>
    public interface IValidation
    {
        string Validate(Record record, string property);
    }
}
