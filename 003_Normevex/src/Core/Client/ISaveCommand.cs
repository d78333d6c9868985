using System.Windows.Input;

namespace Normevex.Core.Client
{
    /// <summary>
    /// An export command offered by a save dialog: it runs with the chosen file name when that
    /// file's extension matches <see cref="Extension"/>.
    /// </summary>
    public interface ISaveCommand : ICommand
    {
        /// <summary>
        /// The file extension this command writes, without the dot (e.g. "docx").
        /// </summary>
        string Extension { get; set; }
    }
}
