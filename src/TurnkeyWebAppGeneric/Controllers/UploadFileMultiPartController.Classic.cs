/*
 * Exposes the inherited multipart upload controller here, adding nothing.
 */
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    public class UploadFileMultiPartController : UploadFileMultiPartController_Base
    {
    }
}
