using System;
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;

namespace Normevex.Core.Model.Meta
{
	/// <summary>
	/// Requires related records of ForeignType matching on key pairs that together contain every
	/// listed invariant value.
	/// </summary>
	public sealed class ForeignKeyAttribute : ValidationAttribute, IValidation
	{
		string[] keys;

		public Type ForeignType { get; set; }
		public Stores Store { get; set; }

		/// <summary>
		/// Keys hold "source=foreign" pairs plus exactly one "property[a,b]" invariant entry.
		/// </summary>
		public ForeignKeyAttribute( Type foreignType, params string[] keys )
		{
			this.keys = keys;
			ForeignType = foreignType;
			Store = Stores.Test;
		}

		public List<Record> GetAvailableItems( IStore store = null )
		{
			return (store ?? All.AllStores[Store])
				.All( (Record)Activator.CreateInstance( ForeignType ) )
				.ToList();
		}

		public string Validate( Record record, string property )
		{
			// The test store comes from the record itself; other stores resolve through the global
			// registry.
			IStore store = Store == Stores.Test ? record.Store : null;
			List<Record> foreign = GetAvailableItems( store );
			IEnumerable<Tuple<string, string>> foreignKeys = keys
				.Where( k => k.Contains( "=" ) )
				.Select( k => Tuple.Create( k.Split( '=' ).First(), k.Split( '=' ).Last() ) );
			// First() throws when no key lacks "=", so one invariant entry is mandatory.
			Tuple<string, string[]> invarients = keys
				.Where( k => k.Contains( "=" ).Not() )
				.Select(
					k => Tuple.Create(
						k.Split( '[' ).First(),
						k.Split( '[' ).Last().TrimEnd( ']' ).Split( ',' )
					)
				)
				.First();
			// This determines the friend records from the current record
			// based on the foreign/source key relation, where multiple keys
			// will all need to be matching.  If no foreign keys are provided then
			// the invariant will be unconditional which will apply to all records.
			IEnumerable<Record> applicable = foreign
				.Where(
					r => ForeignKeysAreEqual( record, r, foreignKeys )
				);
			// With no applicable records the check fails even if the invariant list would be
			// trivially met.
			if (!applicable.Any() || InvarientExists( invarients, applicable ).Not())
			{
				return ForeignType.Name + " is missing entries for this record: " + record.DisplayName;
			}

			return string.Empty;
		}

		bool ForeignKeysAreEqual( Record source, Record foreign, IEnumerable<Tuple<string, string>> keys )
		{
			return keys.All( k => source.Value<object>( k.Item1 ).Equals( foreign.Value<object>( k.Item2 ) ) );
		}

		bool InvarientExists( Tuple<string, string[]> invarients, IEnumerable<Record> foreign )
		{
			// Each String in the list exists as a const in the foreign property
			// they must all exist or the validation fails
			return invarients.Item2.All( i => foreign.Any( f => f.Value<object>( invarients.Item1 ).ToString().Equals( i ) ) );
		}
	}
}
