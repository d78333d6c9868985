/*
 * A prompt view model that offers up to three choices (cancel, continue-yes and continue-no) and
 * shows a button only for a choice that was given text. Running a command stores the choice in
 * Result and then calls the supplied close action, so whoever shows the prompt reads Result
 * afterwards. Result starts as CancelOption, so it stays CancelOption unless a continue command
 * runs. Before the two continue commands can run, they ask the canContinue callback. The answer
 * both enables them and shows or hides the cannot-continue message.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service.Adapter;
using Normevex.Core.Extensions;

namespace Normevex.Core.Client.ViewModels
{
    public class NotificationPromptViewModel : ViewModel
    {
        public ICommand CancelOption { get; set; }
        public ICommand ContinueYesOption { get; set; }
        public ICommand ContinueNoOption { get; set; }
        /// <summary>
        /// Called after Result is set in every Execute method; a null closeAction makes any command
        /// throw NullReferenceException once Result has been set.
        /// </summary>
        private readonly Action closeAction;
        public string CancelOptionText { get { return cancelOptionText; } set { Set(ref cancelOptionText, value); } }
        public string ContinueNoOptionText { get { return continueNoOptionText; } set { Set(ref continueNoOptionText, value); } }
        public string ContinueYesOptionText { get { return continueYesOptionText; } set { Set(ref continueYesOptionText, value); } }
        public ContinueResult Result { get { return continueResult; } set { Set(ref continueResult, value); } }

        private string cancelOptionText = "";
        private string continueNoOptionText = "";
        private string continueYesOptionText = "";
        /// <summary>
        /// Starts as CancelOption so that Result already holds the cancel choice before any button
        /// is pressed.
        /// </summary>
        private ContinueResult continueResult = ContinueResult.CancelOption;
        private Brush bannerBrush = Brushes.LightYellow;
        private string cannotContinueNotification = "";
        private Visibility cannotContinueMessageVisibility = Visibility.Collapsed;
        private Visibility continueYesOptionButtonVisibility = Visibility.Collapsed;
        private Visibility continueNoOptionButtonVisibility = Visibility.Collapsed;
        private Visibility cancelOptionButtonVisibility = Visibility.Collapsed;
        private string notificationHeader = string.Empty;
        private string notificationStatement = string.Empty;

        /// <summary>
        /// Text arguments are assigned as given, so a null argument replaces the "" field default
        /// with null; a null bannerBrush keeps the LightYellow default instead.
        /// </summary>
        public NotificationPromptViewModel(Func<bool> canContinue, Action closeAction, string cannotContinueNotificationText = null, string cancelOptionText = null,
                                   string continueYesOptionText = null, string continueNoOptionText = null, Brush bannerBrush = null)
        {
            CancelOptionText = cancelOptionText;
            ContinueYesOptionText = continueYesOptionText;
            ContinueNoOptionText = continueNoOptionText;
            this.closeAction = closeAction;
            if (bannerBrush.IsNotNull())
            {
                BannerBrush = bannerBrush;
            }
            // Visibility is based on the raw arguments. For example, passing only cancelOptionText
            // "Close" shows the Cancel button and keeps both continue buttons collapsed.
            ShowHideButtons(continueYesOptionText, continueNoOptionText, cancelOptionText);
            CannotContinueNotificationText = cannotContinueNotificationText;
            CancelOption = new ParameterlessDelegateCommand(ExecuteCancel);
            // The can-execute delegate calls canContinue twice on each check: once to set the
            // message visibility and once for its return value. The string parameter is ignored.
            ContinueYesOption = new DelegateCommand<string>((s) =>
                                                            {
                                                                ShowHideCannotContinueMessage(canContinue);
                                                                return canContinue();
                                                            }, ExecuteContinueYesOption);
            ContinueNoOption = new DelegateCommand<string>((s) =>
                                                           {
                                                               ShowHideCannotContinueMessage(canContinue);
                                                               return canContinue();
                                                           }, ExecuteContinueNoOption);
        }

        /// <summary>
        /// A button is Visible only for non-null, non-empty text; null and "" both collapse it.
        /// </summary>
        private void ShowHideButtons(string continueYesOptionText, string continueNoOptionText, string cancelText)
        {
            ContinueYesOptionButtonVisibility = continueYesOptionText.IsNotNullOrEmpty() ? Visibility.Visible : Visibility.Collapsed;
            ContinueNoOptionButtonVisibility = continueNoOptionText.IsNotNullOrEmpty() ? Visibility.Visible : Visibility.Collapsed;
            CancelOptionButtonVisibility = cancelText.IsNotNullOrEmpty() ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowHideCannotContinueMessage(Func<bool> canContinue)
        {
            // The message is visible exactly when the continue commands are disabled.
            CannotContinueMessageVisibility = canContinue() ? Visibility.Collapsed : Visibility.Visible;
        }

        public Brush BannerBrush
        {
            get { return bannerBrush; }
            set
            {
                Set(ref bannerBrush, value);
            }
        }

        public void ExecuteCancel()
        {
            // Result is set before closeAction runs, so code that reacts to closing already sees
            // the choice.
            Result = ContinueResult.CancelOption;
            closeAction();
        }

        /// <summary>
        /// The parameter exists only to match DelegateCommand&lt;string&gt; and is never read.
        /// </summary>
        public void ExecuteContinueYesOption(string nothing)
        {
            Result = ContinueResult.ContinueYesOption;
            closeAction();
        }

        public void ExecuteContinueNoOption(string nothing)
        {
            Result = ContinueResult.ContinueNoOption;
            closeAction();
        }

        public string CannotContinueNotificationText { get { return cannotContinueNotification; } set { Set(ref cannotContinueNotification, value); } }
        public Visibility CannotContinueMessageVisibility { get { return cannotContinueMessageVisibility; } set { Set(ref cannotContinueMessageVisibility, value); } }
        public Visibility ContinueYesOptionButtonVisibility { get { return continueYesOptionButtonVisibility; } set { Set(ref continueYesOptionButtonVisibility, value); } }
        public Visibility ContinueNoOptionButtonVisibility { get { return continueNoOptionButtonVisibility; } set { Set(ref continueNoOptionButtonVisibility, value); } }
        public Visibility CancelOptionButtonVisibility { get { return cancelOptionButtonVisibility; } set { Set(ref cancelOptionButtonVisibility, value); } }
        public string NotificationHeader { get { return notificationHeader; } set { Set(ref notificationHeader, value); } }
        public string NotificationStatement { get { return notificationStatement; } set { Set(ref notificationStatement, value); } }

        protected override void LoadData() { }

        protected override void ClearData() { }
    }

    /// <summary>
    /// The remote connection test command takes this as its parameter and sets Cancel when the test
    /// produced a failure reason; Parameter is not read in the code here.
    /// </summary>
    public class CancelEventArg : EventArgs
    {
        public bool Cancel { get; set; }
        public object Parameter { get; set; }
    }
}
