/*
 * Combines a base store provider with a list of commit services: opening a database is passed to
 * every service, and closing shuts down every service before the base provider. The null-filtered
 * list is fixed at construction, so every later open or close reaches the same services.
 */
using System.Collections.Generic;
using System.Linq;
using Normevex.Core.Interfaces;
using Normevex.Core.Domain.CMS;
using Normevex.Core.Extensions;

namespace Normevex.Client.CMS.Services
{
    public class RackProvider : StoreProvider
    {
        private readonly IList<IProviderCommit> sourceOpenServiceList = new List<IProviderCommit>();

        public RackProvider(IStore onlineStore, IStore preferencesStore, IStore templateStore, IEnumerable<IProviderCommit> openServiceList)
            : base(onlineStore, preferencesStore, templateStore)
            => sourceOpenServiceList = openServiceList != null ? openServiceList.Where(pc => pc != null).ToList() : sourceOpenServiceList;

        protected override bool CMSOpenService_Open(Database newConnectionInfo)
        {
            bool result = false;

            // The |= operator does not short-circuit, so every service's Open runs even after one
            // returns true; the result is true when at least one service opened.
            sourceOpenServiceList.Each(openService => result |= openService.Open(newConnectionInfo));

            return result;
        }

        public override void Close()
        {
            sourceOpenServiceList.Each(openService => openService.Close());
            base.Close();
        }
    }
}
