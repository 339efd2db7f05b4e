/*
 * A data-contract message that carries a restart suggestion flag, suggested settings and a
 * signature string as public fields.
 */
using System.Runtime.Serialization;

namespace TurnkeyInterfaces
{
    [DataContract]
    public class PortalPushMessage
    {
        [DataMember] public bool PortalSuggestsRestart;
        [DataMember] public string PortalSuggestsSettings;
        [DataMember] public string PortalSignatureOfSettings;
    }
}
