using System;
using Microsoft.Win32;
using Newtonsoft.Json;
using Normevex.CoreDisplay.ViewModels.Trial;
using Xunit;

namespace Normevex.Tests.CoreDisplay
{
    /// <summary>
    /// Trial state: a product never run on this machine starts a 30-day trial once registered (read at the
    /// next start),
    /// and a first use older than the trial period, or in the future, reads as expired.
    /// </summary>
    public class TrialStateTests
    {
        private const string BaseKey = @"Software\NorsaVex";

        [Fact]
        public void FreshProductStartsTheTrialOnRegistrationAndANewVersionStartsAgain()
        {
            var productId = Guid.NewGuid().ToString();
            try
            {
                var trial = new TrialStateViewModel(productId, "2.1");
                Assert.Equal(TrialState.NotStarted, trial.CurrentState);

                trial.UpdateRegistrationData();
                var restarted = new TrialStateViewModel(productId, "2.1");
                Assert.Equal(TrialState.Trial, restarted.CurrentState);
                Assert.Equal(30, restarted.TrialDaysRemaining);
                Assert.Equal(TrialState.NotStarted, new TrialStateViewModel(productId, "2.2").CurrentState);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(BaseKey + @"\" + productId, false);
            }
        }

        [Fact]
        public void FirstUseOutsideTheTrialPeriodReadsAsExpired()
        {
            var productId = Guid.NewGuid().ToString();
            try
            {
                Assert.Equal(TrialState.Trial, StateAfterFirstUse(productId, DateTime.UtcNow.AddDays(-12.7), out var remaining));
                Assert.Equal(18, remaining);
                Assert.Equal(TrialState.Expired, StateAfterFirstUse(productId, DateTime.UtcNow.AddDays(-31), out remaining));
                Assert.Equal(0, remaining);
                Assert.Equal(TrialState.Expired, StateAfterFirstUse(productId, DateTime.UtcNow.AddDays(2), out _));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(BaseKey + @"\" + productId, false);
            }
        }

        private static TrialState StateAfterFirstUse(string productId, DateTime firstUse, out int daysRemaining)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(BaseKey + @"\" + productId))
            {
                key.SetValue("FirstRun", JsonConvert.SerializeObject(firstUse));
                key.SetValue("Version", "2.1");
            }
            var trial = new TrialStateViewModel(productId, "2.1");
            daysRemaining = trial.TrialDaysRemaining;
            return trial.CurrentState;
        }
    }
}
