/*
 * Asks to run a named action on a view model class.
 */
namespace TurnkeyInterfaces;

public class ClientCommand_ActionExecute : ClientCommand
{
    public string VMClassName;
    public string Action;
    public string ClientIdForNavigationVerification;
}
