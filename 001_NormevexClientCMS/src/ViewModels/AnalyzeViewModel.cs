/*
 * Turns the plot service and every child view model on when this view model loads its data, and
 * turns them all off again when its data is cleared.
 */
using Normevex.CoreDisplay.Services;
using Normevex.Core.Client;
using System.Collections.Generic;

namespace Normevex.Client.CMS.ViewModels
{
    public class AnalyzeViewModel : ViewModel
    {
        private readonly PlotService plotService;

        public IList<ViewModel> AnalyzeViewModels { get; set; }

        public AnalyzeViewModel(IList<ViewModel> viewModels, PlotService plotService)
        {
            this.plotService = plotService;
            // The caller's list is kept by reference, so items the caller later adds or removes
            // are included in the next load or clear.
            AnalyzeViewModels = viewModels;
        }

        protected override void LoadData()
        {
            plotService.IsActive = true;
            foreach (var viewModel in AnalyzeViewModels)
            {
                viewModel.Active = true;
            }
        }

        protected override void ClearData()
        {
            plotService.IsActive = false;
            foreach (var viewModel in AnalyzeViewModels)
            {
                viewModel.Active = false;
            }
        }
    }
}
