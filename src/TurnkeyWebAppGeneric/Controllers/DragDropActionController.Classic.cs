/*
 * Exposes the inherited drag and drop action controller here, unchanged.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class DragDropActionController : DragDropActionController_Base
    {
    }
}
