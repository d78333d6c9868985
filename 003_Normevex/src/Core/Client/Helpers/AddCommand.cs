/*
 * Supplies a XAML command that adds copies of a record's query items to one store chosen by enum
 * key. ProvideValue hands out a command that can always execute and runs ExecuteAdd. ExecuteAdd
 * marks the UI busy, then calls AddMany on a background task. A success continuation posts the
 * "AddedItems" notice, and an exception handler posts a failure notice; each of them releases the
 * busy state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using System.Threading.Tasks;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.Helpers
{
    public class AddCommand : MarkupExtension
    {
        private Interfaces.IStore store;

        public string Name { get; set; }

        public AddCommand(Interfaces.Stores store)
        {
            // The store is looked up once, at construction, so every command this extension
            // provides adds to that same store.
            this.store = All.AllStores[store];
            this.Name = "Add";
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return new DelegateCommand<Model.Record>((record) => true, this.ExecuteAdd);
        }

        public void ExecuteAdd(Model.Record record)
        {
            Action add;

            // A null record does nothing, so the busy state is never entered.
            if (record.IsNotNull())
            {
                // Busy
                var busy = UI.Busy(true); 

                // The items are cloned and run through ReassignIds before AddMany gets them. The
                // busy handle taken above is released only by the continuation or the exception
                // handler below.
                Task.Factory
                    .StartNew(add = () => this.store.AddMany<Model.Record>(Model.Record.ReassignIds(record.Query.Items.Clone(), true)))
                    .UIUpdate(() =>
                    {
                        // Buzy close
                        UI.Notifier.Notify = String.Format(StringTable.Get("AddedItems"), record);
                        // Busy is released here on success; the exception handler sets
                        // the failure notice and releases it on failure.
                        UI.NotBusy(busy, true);
                    })
                        .OnException(() => { UI.Notifier.Notify = "Add Items Failed"; UI.NotBusy(busy, true); });
            }
        }
    }
}
