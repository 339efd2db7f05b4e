/*
 * Declares an empty Web API controller that takes all its behavior from ValuesController_Base and
 * adds no actions of its own.
 */
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Eco.Services;
using Eco.Services.Security;
using Eco.Caching;
using TurnkeyInterfaces;
using StreamingApp;
using System.Web.Http;

namespace StreamingAppGenericAPIAndControllers
{
    public class UploadFileMultiPartController_Base : ValuesController_Base
    {
    }
}
