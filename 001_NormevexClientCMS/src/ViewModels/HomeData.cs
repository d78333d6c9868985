/*
 * Holds one row of display data: a text value, an integer and four brushes, with no logic of its
 * own.
 */
using Microsoft.VisualBasic.FileIO;
using System.Windows.Media;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Client;
using Normevex.Core.Client.Helpers;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using System.ServiceModel;
using Normevex.Core.Model;
using System.Windows.Threading;
using Normevex.Core.Client.Translations;
using Normevex.Client.CMS;
using Normevex.CoreDisplay.ViewModels;
using Normevex.Client.CMS.ViewModels;
using Normevex.Client.CMS.ViewModels.Connectors;

namespace Normevex.Client.CMS.ViewModels
{
    /// <summary>
    /// Every property is a settable auto-property with no validation or change notification.
    /// </summary>
    public class HomeData
    {
        public string Item1 { get; set; }
        public Brush Item2 { get; set; }
        public int Item3 { get; set; }
        public Brush Item4 { get; set; }
        public Brush Item5 { get; set; }
        public Brush Item6 { get; set; }
    }
}
