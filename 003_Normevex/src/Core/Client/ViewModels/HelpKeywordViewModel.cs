/*
 * Edits help keyword records, with adds, edits and deletes enabled in the constructor. The
 * AddNewHelpTopic command can always execute, and it stores a new HelpKeyword that has only a
 * fresh Guid set, leaving its other fields at their defaults.
 */
using Normevex.Core.Domain;
using Normevex.Core.Interfaces;
using System;

namespace Normevex.Core.Client.ViewModels
{
    #region HelpKeywordViewModel
    public class HelpKeywordViewModel : ViewModel<HelpKeyword>
    {
        public const string HelpKeywordVmName = "HelpKeyword";

        #region HelpKeywordViewModel
        public HelpKeywordViewModel(string nameId, IStore helpStore)
            : base(nameId, helpStore, false)
        {
            EnableEditsAndUpdates = true;
            EnableAdds = true;
            EnableDeletes = true;

            AddNewHelpTopic = new DelegateCommand<string>(s => true, ExecuteAddNewHelpTopic);
        }


        #endregion HelpKeywordViewModel

        #region Commands
        #region AddNewHelpTopic
        public System.Windows.Input.ICommand AddNewHelpTopic { get; set; }
        #endregion AddNewHelpTopic
        #endregion Commands

        #region LoadData
        protected override void LoadData()
        {
            base.LoadData();
        }
        #endregion LoadData

        #region ExecuteAddNewHelpTopic
        private void ExecuteAddNewHelpTopic(string nothing)
        {
            // The command parameter is not used, and each run creates a separate record, so
            // repeated runs add several blank keywords.
            Store.Add(new HelpKeyword() { Id = Guid.NewGuid() });
        }
        #endregion ExecuteAddNewHelpTopic
    }
    #endregion HelpKeywordViewModel
}
