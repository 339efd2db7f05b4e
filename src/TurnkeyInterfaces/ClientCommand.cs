/*
 * Carries the view model id, VMId, shared by every client command.
 */
namespace TurnkeyInterfaces;

public class ClientCommand
{
    public string VMId;

}
