using System;

namespace Normevex.Core.Client
{
    /// <summary>
    /// Abstraction over a modal window, so view models can open dialogs through it.
    /// </summary>
    public interface IDialog
    {
        /// <summary>
        /// set to the dialog window's datacontext
        /// </summary>
        Object DataContext { get; set; }

        /// <summary>
        /// Shows the Dialog in a Modal window
        /// </summary>
        /// <returns></returns>
        bool? ShowDialog();

        /// <summary>
        /// Gets the dialog's result as T. Callers should read it only after ShowDialog returns.
        /// </summary>
        T Return<T>();
    }
}
