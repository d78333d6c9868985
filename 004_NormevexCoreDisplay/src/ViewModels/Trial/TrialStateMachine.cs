/*
 * Works out a product's trial state from the first-use time and version stored in the registry,
 * and exposes that state to bindings. TrialStateMachine computes the state and the remaining days
 * when it is constructed and on each refresh. TrialStateViewModel owns the machine, raises change
 * notifications when the state moves, and writes a fresh first-use time and the current version
 * whenever the refreshed state is NotStarted. A changed stored version therefore restarts a full
 * trial period.
 */
using System;
using System.Runtime.CompilerServices;
using Normevex.Core.Extensions;

namespace Normevex.CoreDisplay.ViewModels.Trial
{
    class TrialStateMachine
    {
        private readonly ProductData productData;
        private readonly RegistryStorageProvider storageProvider;
        private readonly int trialPeriodInDays;
    
        public TrialStateMachine(ProductData productData, RegistryStorageProvider storageProvider, int trialPeriodInDays)
        {
            this.productData = productData;
            this.storageProvider = storageProvider;
            this.trialPeriodInDays = trialPeriodInDays;
            
            UpdateCurrentState();
        }
    
        public TrialState CurrentState { get; private set; }
    
        public int TrialDaysRemaining { get; private set; }
    
        internal void UpdateCurrentState()
        {
            var productNeverRun = !storageProvider.TryReadFirstProductUse(out var firstProductUse);
            var isUpgrade = storageProvider.TryReadProductVersion(out var existingProductVersion) && existingProductVersion != productData.Version.Version;
            // When nothing is stored, firstProductUse stays DateTime.MinValue and the day count is
            // huge; the branch below handles that case and resets the remaining days.
            var daysSinceFirstRun = DateTime.UtcNow.Subtract(firstProductUse).TotalDays;
    
            // Whole days are truncated: with a 30-day period, 10.7 days since first run gives 30 -
            // 10 = 20, and 30.2 days gives 0.
            TrialDaysRemaining = Math.Max(trialPeriodInDays - (int)daysSinceFirstRun, 0);
            
            if (productNeverRun || isUpgrade)
            {
                CurrentState = trialPeriodInDays == 0 ? TrialState.NoTrialAvailable : TrialState.NotStarted;
                TrialDaysRemaining = trialPeriodInDays;
                return;
            }
    
            // A first-use time in the future gives a negative count and falls through to Expired,
            // as does any count of at least the period.
            if (daysSinceFirstRun >= 0 && daysSinceFirstRun < trialPeriodInDays)
            {
                CurrentState = TrialState.Trial;
                return;
            }
    
            CurrentState = TrialState.Expired;
        }
    }
    
    public sealed class TrialStateViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private const int TrialPeriodInDays = 30;
    
        private readonly ProductVersion productVersion;
        private readonly TrialStateMachine stateMachine;
        private readonly RegistryStorageProvider storageProvider;
    
        public TrialStateViewModel(string productIdString, string productVersionString)
        {
            var productId = new ProductId(productIdString);
            productVersion = new ProductVersion(productVersionString);
            storageProvider = new RegistryStorageProvider(productId);
            
            var productData = new ProductData(productId, productVersion);
            stateMachine = new TrialStateMachine(productData, storageProvider, TrialPeriodInDays);
        }
    
        public void UpdateRegistrationData()
        {
            // State is refreshed before writing, so the NotStarted check sees the registry as it
            // was; once the write succeeds, the next refresh reports Trial with the full period.
            var state = UpdateCurrentState();
            UpdateStorageIfRequired(state);
        }

        private TrialState UpdateCurrentState()
        {
            var originalState = stateMachine.CurrentState;
            stateMachine.UpdateCurrentState();
            
            // Notifications are raised only when the state itself changes, so a drop in remaining
            // days within the same state raises none.
            if (originalState == stateMachine.CurrentState) 
                return CurrentState;
            
            OnPropertyChanged(nameof(CurrentState));
            OnPropertyChanged(nameof(TrialDaysRemaining));
            return CurrentState;
        }

        private void UpdateStorageIfRequired(TrialState state)
        {
            if (state == TrialState.NotStarted)
            {
                var firstProductUse = DateTime.UtcNow;
                storageProvider.TryWriteFirstProductUse(firstProductUse);
                storageProvider.TryWriteProductVersion(productVersion.Version);
            }
        }

        public TrialState CurrentState => stateMachine.CurrentState;
        
        public int TrialDaysRemaining => stateMachine.TrialDaysRemaining;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
