/*
 * Describes a drag-and-drop, naming its source and its target.
 */
namespace TurnkeyInterfaces
{
    public class ClientCommand_DragDrop : ClientCommand
    {
        public string Target;
        public string Source;
    }
}
