/*
 * Pairs a settings string with a signature string, both serialized as data-contract members.
 */
using System.Runtime.Serialization;

namespace TurnkeyInterfaces
{
    [DataContract]
    public class PortalPushConfiguration
    {
        [DataMember] public string PortalSettings { get; set; }
        [DataMember] public string PortalSignatureOfSettings { get; set; }
    }
}
