/*
 * Sets one attribute value on one instance of a class.
 */
using System.Text.Json;

namespace TurnkeyInterfaces;

public class ClientCommand_Update : ClientCommand
{
    public string VMClassId;
    public string Attribute;
    public string Value;
    public int InstanceId;
}
