/*
 * Starts the client. Main first asks whether an instance is already running, using the module's
 * application name, and goes on only if none is running or command-line arguments were given. It
 * then raises the thread-pool minimums and resolves the UI language from the current-user
 * registry, falling back to the OS culture. That language is applied to the localization
 * dictionary and to the shared string resources. Next it sets the trial-state factory, which
 * ProductActivationCheck calls, and runs the module only if the build is a public release or the
 * trial has not expired. UpdateCulture writes a chosen language back to the registry value that
 * GetCulture reads.
 */
namespace Normevex.Client.CMS
{
    using Normevex.Core;
    using Normevex.Core.Client;
    using Normevex.Core.Domain;
    using Normevex.Core.Extensions;
    using Normevex.Client.CMS.Modules;
    using Normevex.CoreDisplay.ViewModels.Trial;
    using Microsoft.Win32;
    using Setpoint.Core.Domain;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using WPFLocalizeExtension.Engine;
    using WPFLocalizeExtension.Providers;

    public class App
    {
        public static string Culture;

        // ReSharper disable once InconsistentNaming
        [STAThread]
        public static void Main(params string[] args)
        {
            try
            {
                // The running client holds its mutex under the module's application name.
                var cmsModule = new CMSModule { Args = args };
                var alreadyRunning = Normevex.Core.Client.UI.BringToFront("", cmsModule.Application, false);
                // When the running check returned true and no arguments were passed, Main returns
                // without doing anything more; a launch with arguments still proceeds, with
                // IsAlreadyRunning set so the module knows of the other instance.
                if (!alreadyRunning || args.Length != 0)
                {
                    // Raises the pool's minimum worker and I/O completion threads to 32 each, so
                    // that bursts of queued work get threads at once instead of through the pool's
                    // gradual thread injection.
                    ThreadPool.SetMinThreads(32, 32);
                    // Must run before the module starts, because GetCulture also applies the
                    // localization settings as a side effect, not just returning the language.
                    Culture = GetCulture().ToString();
                    cmsModule.IsAlreadyRunning = alreadyRunning;

                    // Assigned before ProductActivationCheck, which invokes the factory directly;
                    // if it were still null at that point, the call would throw
                    // NullReferenceException.
                    TrialStateViewModelFactory = () => new TrialStateViewModel(ProductId, ProductVersion);
                    var isPublicRelease = GetIsPublicRelease(args);
                    // ProductActivationCheck returns true for every public release, so only an
                    // engineering build with an expired trial reaches the message branch below.
                    var allowStartup = ProductActivationCheck(isPublicRelease);
                    if (allowStartup)
                    {
                        cmsModule.Run();
                    }
                    else if (!isPublicRelease)
                    {
                        MessageBox.Show(
                            "You are trying to use an engineering build beyond the designated trial period. Please use an officially released version of Setpoint CMS for commercial applications. Alternatively, contact the Setpoint CMS development team for a new engineering build.",
                            "Setpoint CMS has been terminated",
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
            catch (Exception e)
            {
                // The crash is logged first and then rethrown with the original as InnerException,
                // so it is recorded even though the exception still leaves Main.
                e.Log("Application Crashed");
                throw new Exception("App crashed", e);
            }
        }

        public static string ProductId => "Setpoint CMS";
        public static string RegistryBkvKey => @"SOFTWARE\NorsaVex";
        public static string RegistryCultureValue => @"Language";
        public static string ProductVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// retrieves configured language setting from Registry and configures the application language
        /// </summary>
        private static Languages GetCulture()
        {
            // Starting from the OS culture means that a registry failure, a missing value or
            // unparseable text still yields a usable language.
            var culture = CultureInfo.CurrentCulture.ToLanguage();
            try
            {
                var hkcu = Registry.CurrentUser;

                // Registry.GetValue needs a full path that starts with the hive name; formatting
                // the RegistryKey gives its name, so the path becomes HKEY_CURRENT_USER, then
                // RegistryBkvKey, then ProductId.
                var key = string.Format(@"{0}\{1}\{2}", hkcu, RegistryBkvKey, ProductId);
                // With a null default, this returns null both when the key is absent and when the
                // value is absent.
                object value = Registry.GetValue(key, RegistryCultureValue, null);
                Languages result = default(Languages);
                // The null-conditional chain with ?? false treats a missing value the same as
                // unparseable text: culture keeps the OS language.
                if (value?.ToString()?.TryParseLanguage(out result) ?? false)
                {
                    culture = result;
                }

                // Runs even when the registry yields nothing; only an exception from the registry
                // calls above skips it.
                ConfigureApplicationLocalization(culture.ToString());
            }
            catch (Exception e)
            {
                e.Log($"could not determine language setting, defaulting to current culture {culture}");
            }

            return culture;
        }

        /// <summary>
        /// stores the latest configured language culture into the HKCU Registry
        /// </summary>
        public static void UpdateCulture(Languages culture)
        {
            try
            {
                var hkcu = Microsoft.Win32.Registry.CurrentUser;

                // Uses the same path as GetCulture; Registry.SetValue creates the key if it is
                // missing, so the next start picks up this language.
                var key = string.Format(@"{0}\{1}\{2}", hkcu, RegistryBkvKey, ProductId);
                Microsoft.Win32.Registry.SetValue(key, RegistryCultureValue, culture.ToString());
            }
            catch (Exception e)
            {
                // Failures are logged, not thrown, so the caller carries on and the previously
                // stored language stays in effect.
                e.Log("could not save language setting into the registry");
            }
        }

        /// <summary>
        /// activates the configured language for the application and translations / number formatting
        /// </summary>
        private static void ConfigureApplicationLocalization(string desiredLanguageCode)
        {
            CultureInfo newCultureInfo;
            string culture;
            try
            {
                string providedCulture;
                // Maps a two-letter code to a specific culture; any other code, e.g. "de", falls
                // back to en-US.
                switch (desiredLanguageCode)
                {
                    case "en":
                        providedCulture = "en-US";
                        break;
                    case "ru":
                        providedCulture = "ru-RU";
                        break;
                    case "zh":
                        providedCulture = "zh-CN";
                        break;
                    default:
                        providedCulture = "en-US";
                        break;
                }

                culture = providedCulture;
                newCultureInfo = CultureInfo.CreateSpecificCulture(culture);
            }
            catch (CultureNotFoundException e)
            {
                Log.AtError(
                    $"The configured culture {desiredLanguageCode} is not available. The default culture (en-US) will be used. {e}");
                culture = "en-US";
                newCultureInfo = CultureInfo.CreateSpecificCulture(culture);
            }

            try
            {
                LocalizeDictionary.Instance.OutputMissingKeys = true;
                // Routes provider errors and missing keys to the log as warnings through the two
                // handlers below.
                LocalizeDictionary.Instance.DefaultProvider.ProviderError += DefaultProvider_OnProviderError;
                LocalizeDictionary.Instance.MissingKeyEvent += LocalizationTranslationMissing;
                // With this off, setting the dictionary culture leaves the thread cultures as they
                // are; the three log calls below record all of them so that differing number
                // formats show up.
                LocalizeDictionary.Instance.SetCurrentThreadCulture = false;

                LocalizeDictionary.Instance.Culture = newCultureInfo;

                LogNumberFormat(LocalizeDictionary.CurrentCulture, "LocalizeDictionary.CurrentCulture");
                LogNumberFormat(CultureInfo.CurrentCulture, "CurrentCulture");
                LogNumberFormat(CultureInfo.CurrentUICulture, "CurrentUICulture");

                // Gives the core string resources the same culture as the UI, so their text
                // matches the chosen language.
                Setpoint.Core.Strings.Culture = LocalizeDictionary.Instance.Culture;
            }
            catch (Exception e)
            {
                Log.AtError($"failed to configure LocalizeDictionary due to {e}");
            }
        }

        /// <summary>
        /// helper for troubleshooting number formats issues related to localization / globalization
        /// </summary>
        private static void LogNumberFormat(CultureInfo culture, string cultureKind)
        {
            // Null cultures are skipped, so the helper never throws while logging.
            if (culture == null)
            {
                return;
            }

            Log.AtInfo($"{cultureKind} is {culture.Name}");
            // For example, ru-RU logs a comma as the decimal separator and en-US logs a period.
            Log.AtInfo($"{cultureKind} number decimal separator {culture.NumberFormat.NumberDecimalSeparator}");
        }

        private static void LocalizationTranslationMissing(object sender, MissingKeyEventArgs e)
        {
            Log.AtWarning($"translation missing for key {e.Key}");
        }

        private static void DefaultProvider_OnProviderError(object sender, ProviderErrorEventArgs args)
        {
            Log.AtWarning(
                $"default localization provider is missing: key {args.Key}, message {args.Message}, object {args.Object}");
        }

        private static bool GetUseDebug(ICollection<string> args)
        {
            return CoreApplication.DetermineToggleParameterValue(args, "CMS.UseDebug");
        }
        
        /// <summary>
        /// True if this is the public release, false if this is an engineering/debug build.
        /// </summary>
        private static bool GetIsPublicRelease(ICollection<string> args)
        {
            return CoreApplication.DetermineToggleParameterValue(args, "CMS.IsPublicRelease");
        }
        
        /// <summary>
        /// Factory method for creating a <see cref="TrialStateViewModel"/>.
        /// </summary>
        public static Func<TrialStateViewModel> TrialStateViewModelFactory { get; private set; }

        /// <summary>
        /// Runs the product activation/registration check.
        /// If the product is not activated/registered and is in an expired trial/grace period state, this function will return false.
        /// Otherwise, this function will return true.
        /// </summary>
        private static bool ProductActivationCheck(bool isPublicRelease)
        {
            // The stopwatch times only the view model's construction, and the timing is logged
            // before the release check.
            var sw = new Stopwatch();
            sw.Start();
            var trialStateViewModel = TrialStateViewModelFactory();
            Core.Log.AtDebug($"Product activation check took {sw.ElapsedMilliseconds}ms");

            if (isPublicRelease)
            {
                // Trial/activation checks are only performed on engineering/debug builds.
                return true;
            }
            
            // Registration data is refreshed before CurrentState is read. Only TrialState.Expired
            // blocks startup; every other state allows it.
            trialStateViewModel.UpdateRegistrationData();
                
            return trialStateViewModel.CurrentState != TrialState.Expired;
        }
    }
}
