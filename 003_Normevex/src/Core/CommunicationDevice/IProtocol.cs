/*
 * Runnable, disposable link to one Device. It can be activated from a file and deactivated.
 * Resources are sent with Set and read as streams with Get, messages are cancelled by Guid, and
 * calls can be bracketed by BeginTransaction and EndTransaction.
 */
using System;
using Normevex.Core.Model;
using System.IO;
using Normevex.Core.Domain;
using System.Collections.Generic;
using Normevex.Core.Interfaces;

namespace Normevex.Core.CommunicationDevice {

	public interface IProtocol : IRunnable, IDisposable {
		bool Activate( string fileName );
		void Deactivate( );

		bool IsActive { get; }

		Device Device { get; }

		void Set( Stream stream, Set message, Action<float> progress = null );

		void Set( Resource resource );

		Stream Get( Resource resource );

		/// <summary>
		/// Here slot defaults to 0; the four-argument overload adds canIncrement.
		/// </summary>
		Stream Get( Resource resource, List<Record> record, int slot = 0 );

		Stream Get( Resource resource, List<Record> record, int slot, bool canIncrement );

		void Cancel( Guid messageId );
        void BeginTransaction();
        void EndTransaction();

	}
}
