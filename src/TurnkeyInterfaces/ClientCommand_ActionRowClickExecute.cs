/*
 * Asks to run an action after a row click on a class.
 */
namespace TurnkeyInterfaces;

public class ClientCommand_ActionRowClickExecute : ClientCommand
{
    public string VMClassId;
    public string Action;
    public string ClientIdForNavigationVerification;
}
