/*
 * Record behind a password prompt: the entered password, the Close and Cancel flags the dialog
 * sets, and an optional retry message. The retry members are excluded from both the SubSonic
 * schema and the data contract, so they are never stored.
 */
using System.Runtime.Serialization;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using SubSonic.SqlGeneration.Schema;

namespace Normevex.Core.Client
{
    public class Password : Record, IPassword
    {
        string szPassword = "";
        bool close;
        bool bCancel;

        public string Title { get; set; }

        public string SystemPassword
        {
            get
            {
                return szPassword;
            }

            set
            {
                Set(ref szPassword, value, nameof(SystemPassword));
            }
        }

        public bool Close
        {
            get
            {
                return close;
            }

            set
            {
                Set(ref close, value, nameof(Close));
            }
        }

        public bool Cancel
        {
            get
            {
                return bCancel;
            }

            set
            {
                Set(ref bCancel, value, nameof(Cancel));
            }
        }

        [SubSonicIgnore]
        [IgnoreDataMember]
        public bool ShowRetryMessage { get; set; }
         
        [SubSonicIgnore]
        [IgnoreDataMember]
        public string RetryMessage
        {
            get
            {
                // Empty rather than null when hidden, so a binding shows nothing; there is no
                // backing field, so the "PasswordRetry" table text is looked up again on every
                // read.
                if (!ShowRetryMessage)
                {
                    return "";
                }

                return StringTable.Get("PasswordRetry");
            }
        }
    }
}
