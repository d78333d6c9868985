/*
 * Extends StoreProvider so that opening a database also opens it on each supplied IProviderCommit,
 * and closing closes every one of them before the base provider closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Normevex.Core;
using Normevex.Core.Domain;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;
using Normevex.Core.Interfaces;
using Normevex.Core.Model;
using Normevex.Core.Service;
using System.Runtime.CompilerServices;
using Normevex.Core.Client.Helpers;
using Microsoft.Win32.SafeHandles;
using Normevex.Client.CMS.Services;

namespace Normevex.CoreDisplay.Services
{
    public class RackProvider : StoreProvider
    {
        private readonly IList<IProviderCommit> sourceOpenServiceList = new List<IProviderCommit>();

        /// <summary>
        /// Initializes a new instance of the <see cref="RackProvider"/> class.
        /// </summary>
        public RackProvider(IStore onlineStore, IStore preferencesStore, IStore templateStore, IEnumerable<IProviderCommit> openServiceList) : base(onlineStore, preferencesStore, templateStore)
        {
            if (openServiceList.IsNotNull()) {
                // Null entries are dropped; a null sequence leaves the list empty.
                sourceOpenServiceList = openServiceList.Where(pc=>pc.IsNotNull()).ToList();
            }
        }

        protected override bool CMSOpenService_Open(Database connectionInfo)
        {
            var result = false;
            // Every service is called because the lambda runs for each entry; the result is true
            // if any Open returns true, and false for an empty list.
            sourceOpenServiceList.Each(openService => result |= openService.Open(connectionInfo));

            return result;
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public override void Close()
        {
            sourceOpenServiceList.Each(openService => openService.Close());

            base.Close();
        }
    }
}
