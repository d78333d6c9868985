/*
 * Holds account details (user name, password, domain, SID, local-account flag and privilege) as a
 * Record whose six properties are serialized by data contract and by protobuf tags 1 to 6. Every
 * property is marked SubSonicIgnore, so none of them is mapped by SubSonic's schema generation.
 */
using ProtoBuf;
using Normevex.Core.Model.Meta;
using Normevex.Core.Model;
using SubSonic.SqlGeneration.Schema;
using System.Runtime.Serialization;

namespace Normevex.Core.Domain
{
  /// <summary>
  /// Each setter stores into its backing field through the inherited Set helper, passing its own
  /// property name. The ProtoMember numbers are the wire tags, so changing one changes the
  /// serialized form.
  /// </summary>
  [ProtoContract]
  public class AccountInformation : Record
  {
    private string username;

    [DataMember]
    [SubSonicIgnore]
    [ProtoMember(1)]
    public string UserName
    {
      get => username;
      set => Set(ref username, value, nameof(UserName));
    }

    private string password;

    [DataMember]
    [SubSonicIgnore]
    [ProtoMember(2)]
    public string Password
    {
      get => password;
      set => Set(ref password, value, nameof(Password));
    }

    private string domain;

    [DataMember]
    [SubSonicIgnore]
    [ProtoMember(3)]
    public string Domain
    {
      get => domain;
      set => Set(ref domain, value, nameof(Domain));
    }

    private string securityId;

    [DataMember]
    [SubSonicIgnore]
    [ProtoMember(4)]
    public string SID
    {
      get => securityId;
      set => Set(ref securityId, value, nameof(SID));
    }

    private bool isLocalAccount;

    [DataMember]
    [SubSonicIgnore]
    [ProtoMember(5)]
    public bool IsLocalAccount
    {
      get => isLocalAccount;
      set => Set(ref isLocalAccount, value, nameof(IsLocalAccount));
    }

    private string privilege;

    [DataMember]
    [SubSonicIgnore]
    [ProtoMember(6)]
    public string Privilege
    {
      get => privilege;
      set => Set(ref privilege, value, nameof(Privilege));
    }
  }
}
