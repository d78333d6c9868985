/*
 * Supplies and checks the configuration and view-data passwords for the active device. Passwords
 * are cached per PasswordType in passwordMap and loaded on first demand. They come from the SAM
 * module's password stream when its firmware is newer than
 * MigrateConfig.PasswordStoreSupportedVersion, and otherwise from the first SystemRecord in the
 * online store. The cache is cleared when the online store reports a new database, and each reload
 * or clear raises PasswordChangedEvent on a background task. Authorization compares the
 * user-entered Password with the cached Config password, prompting through a dialog up to three
 * times before a protected Resource may be changed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Normevex.Core.Domain;
using Normevex.Core.Extensions;
using Normevex.Core.Client;
using Normevex.Core.CommunicationDevice;

using Normevex.Core.Interfaces;
using Normevex.Core.Client.Helpers;
using System.Linq;
using System.Windows;
using Normevex.Core.Config;
using System.IO;

namespace Normevex.Core 
{
	public partial class SecurityManager : ISecurityManager, ISecurityPasswordEvents, IClientEvents
	{
		private readonly IStore onlineStore;
        private readonly IStore memoryStore;
        /// <summary>
        /// The fetch paths fill only the Config and ViewData entries, and a missing key makes
        /// GetPassword attempt a fetch.
        /// </summary>
        private readonly IDictionary<PasswordType, string> passwordMap = new Dictionary<PasswordType, string>();

        public string Password { get; set; } = "";

		public SecurityManager( IStore online, IStore memory )
		{
			onlineStore = online;
            memoryStore = memory;
			// A database switch empties the cache through this handler, so the next GetPassword
			// reloads from the new source.
			onlineStore.NewDatabase += OnlineStore_NewDatabase;
		}

		private void OnlineStore_NewDatabase()
		{
			passwordMap.Clear();
			PasswordChanged();			
		}

		public string GetPassword( PasswordType passwordType, bool ignoreConnectionType = false )
		{
			// On a cache miss, passwords are fetched only when an active device exists and either
			// its connection is not Rack or ignoreConnectionType is set. A type that stays
			// unfilled yields string.Empty rather than null.
			if ( !passwordMap.TryGetValue( passwordType, out var password ) )
			{                
                if ( DeviceSelector.Selector.IsNotNull() && DeviceSelector.Selector.ActiveDevice.IsNotNull() )
                {
                    // If we are connected to a device via ethernet, passwords are required
                    // This is particularly the case for the front panel MPS
                    if ( ignoreConnectionType || DeviceSelector.Selector.ActiveDevice.ConnectionType != ConnectionType.Rack )
                    {
                        FetchPasswords();
                    }
                }

				passwordMap.TryGetValue( passwordType, out password );
			}
            return password ?? string.Empty;   
		}

        public static readonly List<Resource> PasswordRequiredList = new List<Resource>
		{
			Resource.MainConfig,
            Resource.FirmwareCommit,
            Resource.FirmwareImage,
            Resource.ControlCommand,
            Resource.RebootFrontPanel,
            Resource.Passwords
		};

        public bool SupportsSetPasswords( Tuple<Version, Guid> samInfo = null )
        {
            var supports = false;
            var minimum = MigrateConfig.PasswordStoreSupportedVersion;
            samInfo = samInfo ?? GetSAMFirmwareVersion();
            // The comparison is strictly greater, so firmware equal to the minimum is not
            // supported. When there is no primary SAM module, the default 0.0 version is what gets
            // compared.
            if ( minimum < samInfo.Item1 )
            {
                supports = true;
            }
            return supports;
        }

        public void SetPasswords( IList<Tuple<PasswordType, string>> passwordList, bool addAll )
        {
            var passwordRecs = new List<PasswordRecord>();
            var samInfo = GetSAMFirmwareVersion();
            if ( SupportsSetPasswords( samInfo ) )
            {
                // Enumerates every PasswordType as (name, integer value) pairs so that one record
                // can be built per type.
                var passwordTypes = new Enumeration( typeof( PasswordType ) ).ProvideValue( null ) as IList<Tuple<string, int>>;
                foreach ( var passwordTypeTuple in passwordTypes )
                {
                    // If passwordList holds several entries for one type, only the first of them
                    // is used.
                    var pwd = passwordList.FirstOrDefault( item => (int)item.Item1 == passwordTypeTuple.Item2 );
                    if ( pwd.IsNotNull() || addAll )
                    {
                        // With addAll, types missing from passwordList keep their current
                        // password, read through GetPassword, which may fetch it from the device
                        // first.
                        var password = pwd.IsNotNull() ? pwd.Item2 : GetPassword( (PasswordType)passwordTypeTuple.Item2 );
                        var record = new PasswordRecord
                        {
                            Id = Guid.NewGuid(),
                            ParentId = samInfo.Item2,
                            Type = passwordTypeTuple.Item2,
                            Password = password
                        };
                        passwordRecs.Add( record );
                    }
                }

                using ( var stream = new MemoryStream() )
                {
                    passwordRecs
                        .ToStream()
                        .CopyTo( stream );
                    // Rewinds after copying so SetStream reads the serialized records from the
                    // start; Wait blocks until the device write task finishes.
                    stream.Position = 0;
                    DeviceSelector.Selector.ActiveDevice.SetStream( Resource.Passwords, stream, 1 ).Wait();
                }
            }            
        }

        public bool UserMayChangeResource( Resource resource )
		{
			// A prompt is shown only when the user is not yet authorized and the resource is in
			// PasswordRequiredList. The prompt may throw UnauthorizedAccessException instead of
			// returning.
			if ( !UserIsAuthorizedForConfig() && PasswordRequired( resource ) )
			{
				return PromptForAuthentication();
			}
			return true;
		}

		public bool PasswordRequired( Resource resource )
		{			
			return PasswordRequiredList.Contains( resource );
		}

		public bool UserIsAuthorizedForConfig()
		{
			string systemPassword = GetPassword( PasswordType.Config );
			// An empty Config password means none is set, so any user is authorized; otherwise the
			// entered Password must match it exactly.
			if ( systemPassword == "" )
			{
				return true;
			}
			return systemPassword == Password;
		}

		public bool PromptForAuthenticationGate( Action failedAction )
		{
			// failedAction runs only on a false return, and exceptions thrown by the prompt
			// propagate without calling it.
			if ( !PromptForAuthentication() )
			{
				failedAction();
				return false;
			}
			return true;
		}

		private bool PromptForAuthentication()
		{
			// On the front panel, no dialog is shown and access is granted.
			if ( Device.FrontPanel ) return true;

			var i = 0;
			var v = new Password();
			var authorized = UserIsAuthorizedForConfig();
			// Each pass shows the dialog, copies the entry into Password, clears the field and
			// turns on the retry message for the next showing. Cancelling throws at once, and
			// three wrong entries leave i at 3 with authorized false, which leads to the message
			// and exception below.
			while ( i < 3 && !authorized )
			{
				UI.ShowDialog<IPasswordViewer>( v, false, false );
				UI.CloseDialog<IPasswordViewer>( false );
				if ( v.Cancel )
				{
					throw new UnauthorizedAccessException( StringTable.Get( "PasswordCancel" ) );
				}

				Password = v.SystemPassword;
				v.ShowRetryMessage = true;
				v.SystemPassword = "";
				i++;
				authorized = UserIsAuthorizedForConfig();
			}
			if ( ( i >= 3 ) && !authorized )
			{
				UI.ShowMessage( StringTable.Get( "PasswordRetryExceeded" ), MessageBoxImage.Hand, null );
				throw new UnauthorizedAccessException( StringTable.Get( "PasswordRetryExceeded" ) );
			}
			return UserIsAuthorizedForConfig();
		}

        private Tuple<Version, Guid> GetSAMFirmwareVersion()
        {
            // Defaults to version 0.0 with Guid.Empty when no module numbered 1 is a primary SAM.
            var minVersion = new Tuple<Version,Guid>( new Version(), Guid.Empty );                      
            var mi = memoryStore.All( new ModuleInformation() )
                .FirstOrDefault( m => m.Number == 1 && ConfigurationRetrieve.IsModuleOfTypePrimarySAM( m ) );
            if ( mi.IsNotNull() )
            {
                // Only the major and minor firmware revisions form the version. The module Id
                // becomes the ParentId that password records are matched against.
                minVersion = Tuple.Create(
                                new Version( mi.FirmwareMajorRevision, mi.FirmwareMinorRevision ),
                                mi.Id );
            }
            return minVersion;
        }

		private void FetchPasswords()
		{
            var samInfo = GetSAMFirmwareVersion();
            if ( SupportsSetPasswords( samInfo ) )
            {
                GetPasswordsFromSam( samInfo.Item2 );
            }
            else
            {               
                GetPasswordsFromSystemRec();
            }
            
			// Raised after either source has been read, even when the values did not change.
			PasswordChanged();
		}

        private void GetPasswordsFromSystemRec()
        {
            // Falls back to an empty SystemRecord when the store has none, so the map still gets
            // an entry for both types.
            var systemRec = onlineStore.All( new SystemRecord() ).FirstOrDefault() ?? new SystemRecord();            
            passwordMap[ PasswordType.Config ] = systemRec.Password1;
            passwordMap[ PasswordType.ViewData ] = systemRec.UserPassword1;
        }

        private void GetPasswordsFromSam( Guid moduleId )
        {
            var objects = DeviceSelector.Selector.ActiveDevice.GetStream( Resource.Passwords ).ToObjects();
            var passwords = objects.OfType<PasswordRecord>();

            // Records are matched by type and by ParentId equal to the SAM module Id. A missing
            // record is stored as an empty string, which UserIsAuthorizedForConfig treats as no
            // password.
            var pwd = passwords.FirstOrDefault(
                rec => rec.PasswordTypeEnum == PasswordType.Config
                    && rec.ParentId == moduleId );

            var viewPassword = passwords.FirstOrDefault(
                rec => rec.PasswordTypeEnum == PasswordType.ViewData
                    && rec.ParentId == moduleId );

            passwordMap[PasswordType.Config] = pwd.IsNotNull() ? pwd.Password : string.Empty;
            passwordMap[PasswordType.ViewData] = viewPassword.IsNotNull() ? viewPassword.Password : string.Empty;
        }

		/// <summary>
		/// Registers this client with the service so it receives the password events.
		/// </summary>
		public void RegisterEvents( IService serviceEvents )
		{
			serviceEvents.Register();
		}

		/// <summary>
		/// The service's heartbeat needs no answer here.
		/// </summary>
		public void HeartBeat()
		{
		}

		public event Action PasswordChangedEvent;

		public void PasswordChanged()
		{
			// Handlers run on a task rather than the caller's thread, their exceptions are logged
			// instead of rethrown, and callers do not wait for them.
			Task.Factory.StartNew(
				() => 
				{
					try
					{
						PasswordChangedEvent?.Invoke();
					}
					catch ( Exception ex )
					{
						ex.Log( "Password Changed..." );
					}
				} );
		}
	}
}
