/*
 * Handles the ShowHelp application command. It finds the help bookmark whose Id matches the Guid
 * parameter, copies its fields into an XPSBookmark and asks the shared help viewer view-model to
 * navigate there. The viewer is shown only when that navigation reports success and is hidden
 * otherwise. Nothing changes when the viewer or its document is null.
 */
using Normevex.Core;
using Normevex.Core.Client;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Client.CMS.ViewModels;
using System;
using System.Linq;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;

namespace Normevex.Client.CMS.Commands
{
    public class ShowHelpCommand : IClientService
    {
        private HelpViewerViewModel helpViewerVM;
        private IStore helpStore;

        public ShowHelpCommand(HelpViewerViewModel vm, IStore help_store)
        {
            helpViewerVM = vm;
            helpStore = help_store;
        }

        public void Start()
        {
            // Show Help Command
            UI.AddApplicationCommandBinding(NormevexCommands.ShowHelp, ExecuteShowHelpCommand);
        }

        private void ExecuteShowHelpCommand(Guid id, object parameter)
        {
            if(helpViewerVM.IsNotNull() && helpViewerVM.HelpDocument.IsNotNull())
            {
                // The parameter must be a boxed Guid, because a null or any other type throws on
                // this cast.
                Guid bookmark_id = (Guid)parameter;

                var fired_show = false;

                // Locate the Bookmark associated with the Id of the Help Tag
                var bm = helpStore.All(new HelpBookmark()).FirstOrDefault(bookmark => bookmark.Id == bookmark_id);

                if (bm.IsNotNull())
                {
                    // The technical name becomes the bookmark Name, and the display Name becomes
                    // its Description.
                    var xps_bm = new XPSBookmark()
                    {
                        Sequence = bm.Sequence,
                        Name = bm.TechnicalName,
                        Description = bm.Name,
                        Target = bm.TargetUri
                    };

                    Log.AtDebug("Loading bookmark " + bm.Name);
                    fired_show = helpViewerVM.NavigateToBookmarkElement(xps_bm, true);
                }
                // With no matching bookmark, fired_show stays false, so an unknown Id hides the
                // viewer.
                helpViewerVM.IsViewerVisible = fired_show;
            }
        }
    }
}
