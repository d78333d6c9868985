namespace Normevex.Core.Interfaces
{
    using Normevex.Core.Collection;
    using Normevex.Core.Domain;
    using Normevex.Core.Domain.CMS;
    using Normevex.Core.Domain.DataRecords;
    using Normevex.Core.Extensions;
    using Normevex.Core.Model;
}
