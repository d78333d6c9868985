/*
 * Gathers log lines in memory and emits them as one entry at a fixed level, so related messages
 * stay together. Dispose commits, so a using block logs on exit.
 */
using System;
using Normevex.Core.Extensions;

namespace Normevex.Core
{
	public class LogTransaction : IDisposable
	{
		readonly LogAt level;
		string transactionLog = string.Empty;

		public LogTransaction(LogAt level)
		{
			this.level = level;
		}

		public void Log(string item)
		{
			transactionLog = transactionLog + item + Environment.NewLine;
		}

		public void Commit()
		{
			// Any level other than Debug, Info or Warning is logged as Error.
			switch (level)
			{
				case LogAt.Debug:
					Normevex.Core.Log.AtDebug(transactionLog);
					break;
				case LogAt.Error:
				default:
					Normevex.Core.Log.AtError(transactionLog);
					break;
				case LogAt.Info:
					Normevex.Core.Log.AtInfo(transactionLog);
					break;
				case LogAt.Warning:
					Normevex.Core.Log.AtWarning(transactionLog);
					break;
			}
		}

		#region IDisposable implementation

		public void Dispose()
		{
			Commit();
		}

		#endregion
	}
}
