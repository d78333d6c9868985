/*
 * Describes a progress reporter built on WPF types: a message, a Cancel ICommand, an observable
 * collection of Record items, step counting through TotalSteps, StepWeight and IncrementStep, a
 * float PercentOfStep, and separate success and failure completion flags.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Normevex.Core.Model;

namespace Normevex.Core.Interfaces
{
    public interface IProgress
    {
        string Message { get; set; }
        ICommand Cancel { get; set; }
        int TotalSteps { get; set; }
        ObservableCollection<Record> Items { get; set; }
        void StepWeight(int weight);
        void IncrementStep();
        float PercentOfStep { get; set; }
        bool CompleteSuccess { get; set; }
        bool CompleteFailure { get; set; }
    }
}
