/*
 * Opens against a CMS Database and closes again, and reports through NeedsReprocessing and
 * CheckNeedsSaving whether work remains; CheckNeedsSaving takes prompt and reprocess flags.
 */
using Normevex.Core.Domain.CMS;

namespace Normevex.Core.Interfaces
{
    public interface IProviderCommit
    {
        bool Open(Database source);
        void Close();
        bool NeedsReprocessing { get; }
        bool CheckNeedsSaving(bool prompt, bool reprocess);
    }
}
