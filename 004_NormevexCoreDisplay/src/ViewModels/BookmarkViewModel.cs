/*
 * Binds two application commands to the first Location in the edit store, using the range held by
 * the shared TimeViewModel. One command copies the quoted location path plus its range arguments
 * to the clipboard. The other asks the user for a name and then, on a task started after the
 * dialog returns, builds bookmark records and adds them to the preferences store.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Normevex.Core.Client;
using Normevex.Core.Client.Display;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Client.CMS.ViewModels;
using Setpoint.Core.Domain.CMS;

namespace Normevex.CoreDisplay.ViewModels
{
    public class BookmarkViewModel
    {
        public readonly TimeViewModel Time;
        public readonly PageViewModel Plots;

        private readonly IStore editStore;
        private readonly IStore preferencesStore;

        public BookmarkViewModel(TimeViewModel timeVm, PageViewModel pageVm, IStore editStore, IStore preferencesStore)
        {
            Time = timeVm;
            Plots = pageVm;
            this.editStore = editStore;
            this.preferencesStore = preferencesStore;
            UI.AddApplicationCommandBinding(DisplayCommands.CreateBookmark, ExecuteMakeBookmark);
            UI.AddApplicationCommandBinding(NormevexCommands.CopyBookmarkPath, ExecuteCopyPathToClipboard);
        }

        public void ExecuteCopyPathToClipboard(Guid id, object nothing)
        {
            var path = GetBookmarkPath();
            if (path != null)
                Clipboard.SetText(path);
        }

        public string GetBookmarkPath()
        {
            // FirstOrDefault yields null on an empty store, and then no path is returned.
            var context = editStore.All<Location>(new Location()).FirstOrDefault();
            if (context == null)
                return null;
            string locationArguments = Location.BuildDefaultLocationArguments(Time.StartRange, Time.EndRange, Time.DynamicTime);
            // Every '#' in the generated arguments becomes a space for the copied text only;
            // CreateBookmark stores the arguments unchanged.
            locationArguments = locationArguments.Replace("#", " ");
            // No separator is inserted after the closing quote, so any gap between path and
            // arguments must come from the arguments string itself.
            return "\"" + context.NameAndPath + "\"" + locationArguments;
        }

        public void ExecuteMakeBookmark(Guid id, object parameter)
        {
            // Nothing is done when the edit store holds no Location, before any dialog is shown.
            var context = editStore.All<Location>(new Location()).FirstOrDefault();
            if (context == null)
                return;
            // The suggested name is the location's Path, a space, then StartRange; CreateBookmark
            // decides what to do with an empty result.
            var bookmarkName = UI.ShowInputDialog("NewBookmarkDialogMessage".Translate(), "NewBookmarkDialogTitle".Translate(), context.Path + " " + Time.StartRange);
            // The captured context is used on the task, while the range is read again there, so it
            // reflects the TimeViewModel at that moment.
            Task.Factory.StartNew(() => CreateBookmark(context, bookmarkName));
        }
        
        public void CreateBookmark(Location context, string bookmarkName)
        {
            // A null or empty name ends creation silently, with nothing written to the preferences
            // store.
            if (!string.IsNullOrEmpty(bookmarkName))
            {
                try
                {
                    var bookmark = new Bookmark(context);
                    var records = bookmark.Create(bookmarkName, Location.BuildDefaultLocationArguments(Time.StartRange, Time.EndRange, Time.DynamicTime));
                    // All records from Bookmark.Create are added in one transaction on the
                    // preferences store.
                    preferencesStore.BeginTransaction(s => s.AddMany(records));
                }
                catch (Exception ex)
                {
                    // Any exception from bookmark building or the store is logged and swallowed,
                    // so the user sees no error.
                    ex.Log("Failed to load plots for bookmark creation");
                }
            }
        }
    }
}
