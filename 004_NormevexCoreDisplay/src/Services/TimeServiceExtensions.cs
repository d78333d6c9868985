/*
 * Adds GetDynamicTime, which asks the time service for the time under CacheId.Empty and returns
 * the tuple's first element.
 */
using System;
using Normevex.Core.Client;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Model;
using Normevex.Core.Interfaces;

namespace Normevex.CoreDisplay.Services
{
    public static class TimeServiceExtensions
    {
        public static DateTime GetDynamicTime(this ITimeService service) => service.GetTime(CacheId.Empty).Item1;
    }
}
