/*
 * Runs a unit of work against T synchronously or as a Task and reports IsBusy; the out modifier
 * makes T covariant.
 */
using System;
using System.Threading.Tasks;

namespace Normevex.Core.Interfaces
{
    public interface ITransaction<out T>
    {
        void Transaction(Action<T> unitOfWork);
        Task BeginTransaction(Action<T> unitOfWork);
        bool IsBusy { get; }
    }
}
