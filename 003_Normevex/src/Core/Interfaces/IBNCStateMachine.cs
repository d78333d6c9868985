/*
 * Client service that assigns a channel Guid to a slot with a DataStatusTwo line, and removes that
 * assignment by channel.
 */
using System;
using Normevex.Core.Domain;
using Normevex.Core.Wcf;

namespace Normevex.Core.Interfaces
{
    public interface IBNCStateMachine : IClientService
    {
        void SetAssignment(Guid channelId, int slot, DataStatusTwo bncLine);
        void UnSetAssignment( Guid channelId );
            
    }
}
