/*
 * A serializable start and end DateTime pair describing a range.
 */
using System;

namespace Normevex.Client.CMS.ViewModels
{
    [Serializable]
    public class TimeInfo
    {
        public DateTime StartRange { get; set; }
        public DateTime EndRange { get; set; }
    }
}
