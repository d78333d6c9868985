/*
 * Once Start runs, the standard Delete command removes the current grid item from that grid's
 * items source, and it is enabled only while an item is selected.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Normevex.Core.Domain;

namespace Normevex.Core.Client
{
    /// <summary>
    ///     Defines a simple IClientService which deletes the currently selected item from the current DataGrid.
    /// </summary>
    public class DataGridSimpleDeleter : Interfaces.IClientService
    {
        public void Start()
        {
            UI.AddApplicationCommandBinding(ApplicationCommands.Delete,
                                            (id, o) =>
                                            {
                                                // The as-cast yields null when the source is not an
                                                // IList, and the Remove call then throws.
                                                var list = UI.CurrentGrid.ItemsSource as IList;
                                                list.Remove(UI.CurrentGridItem);
                                            },
                                            (id, o, args) => { args.CanExecute = null != UI.CurrentGridItem; });
        }
    }
}
