/*
 * Edits help bookmark records and can resynchronise them from an XPS document. The constructor
 * enables adds, edits and deletes, and binds LoadXpsBookmarks to a handler that lets the user pick
 * an .xps file. The bookmarks read from that file are matched against the stored ones by
 * description. The store then receives adds for file entries with no match, updates for matched
 * ones and deletes for stored entries missing from the file, and a summary message follows.
 */
using Microsoft.Win32;
using Normevex.Core;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Normevex.Core.Client.ViewModels
{
    #region HelpBookmarkViewModel
    public class HelpBookmarkViewModel : ViewModel<HelpBookmark>
    {
        public const string HelpBookmarkVmName = "HelpBookmark";

        #region HelpBookmarkViewModel
        public HelpBookmarkViewModel(string nameId, IStore helpStore)
            : base(nameId, helpStore, false)
        {
            EnableEditsAndUpdates = true;
            EnableAdds = true;
            EnableDeletes = true;

            // The command can always execute, and the handler ignores its string parameter.
            LoadXpsBookmarks = new DelegateCommand<string>(s => true, ExecuteLoadXpsBookmarks);            
        }

        #endregion HelpBookmarkViewModel

        #region Commands
        #region LoadXpsBookmarks
        public System.Windows.Input.ICommand LoadXpsBookmarks { get; set; }        
        #endregion LoadXpsBookmarks
        #endregion Commands

        #region LoadData
        protected override void LoadData()
        {
            base.LoadData();
        }
        #endregion LoadData

        #region ExecuteLoadXpsBookmarks
        private void ExecuteLoadXpsBookmarks(string nothing)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "XPS|*xps";
            // ShowDialog returns a nullable bool, so only an explicit OK (true) goes on;
            // cancelling or closing the dialog does nothing.
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    LoadXPSAndGetBookmarks(dlg.FileName);
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
            }

        }

        /// <summary>
        /// Example: the file holds descriptions A and B and the store holds B and C. A is added
        /// with a new Id, B takes the file's target, technical name and sequence, C is deleted, and
        /// the message reads 1 new, 1 updated, 1 deleted.
        /// </summary>
        private void LoadXPSAndGetBookmarks(string xpsFilePath)
        {            
            XPSBookmarks xpsBookmarks = XPSBookmarks.GetBookmarks(xpsFilePath);
            IEnumerable<HelpBookmark> existing_bookmarks = Store.All<HelpBookmark>(new HelpBookmark());

            IList<HelpBookmark> new_bms = new List<HelpBookmark>();
            IList<HelpBookmark> old_bms = new List<HelpBookmark>();
            IList<HelpBookmark> exist_bms = new List<HelpBookmark>();

            foreach (XPSBookmark bm in xpsBookmarks)
            {
                // Matching is by exact, case-sensitive equality of the stored Name and the file
                // Description. If two stored records share a Name, only the first is updated. If
                // the file repeats a description that is already stored, that record enters the
                // update list twice and keeps the later values.
                HelpBookmark exist_bm = existing_bookmarks.FirstOrDefault(ex => ex.Name == bm.Description);
                if (exist_bm.IsNull())
                {
                    new_bms.Add(new HelpBookmark()
                    {
                        Id = Guid.NewGuid(),
                        Name = bm.Description,
                        TargetUri = bm.Target,
                        TechnicalName = bm.Name,
                        Sequence = bm.Sequence
                    });
                }
                else
                {
                    exist_bm.TargetUri = bm.Target;
                    exist_bm.TechnicalName = bm.Name;
                    exist_bm.Sequence = bm.Sequence;
                    exist_bms.Add(exist_bm);
                }
            }

            foreach (HelpBookmark existing_bm in existing_bookmarks)
            {
                XPSBookmark xps_bm = xpsBookmarks.FirstOrDefault(bm => bm.Description == existing_bm.Name);

                if (xps_bm.IsNull())
                {
                    old_bms.Add(existing_bm);
                }
            }

            if (new_bms.Count() > 0)
            {
                Store.AddMany(new_bms);
            }
            if (exist_bms.Count() > 0)
            {
                Store.UpdateMany(exist_bms);
            }
            if (old_bms.Count() > 0)
            {
                Store.DeleteMany(old_bms);
            }
            MessageBox.Show(string.Format("{0} new bookmarks;\n{1} bookmarks updated;\n{2} bookmarks deleted", new_bms.Count(), exist_bms.Count(), old_bms.Count()));
        }
        #endregion ExecuteLoadXpsBookmarks
    }
    #endregion HelpBookmarkViewModel
}
