/*
 * Builds principals from HTTP request headers. When the turnkey setting names an authentication
 * header, Check and CheckGetUser take that header's value as the user name and wrap it in a
 * LocalPrinciple. Check does this for an MVC authentication filter context and CheckGetUser for a
 * plain HttpContext. CheckBasicAuthForRest instead hands the Authorization header to
 * SysUserManager and sets the context user only when that login succeeds. LocalIdentity reports
 * itself as authenticated with type "local", and LocalPrinciple reports no roles.
 */
using System;
using System.Linq;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Security.Principal;
using System.Security.Claims;
using MDrivenServer;
using Eco.ObjectRepresentation;
using MDriven.ASPNETIdentity;
using Eco.Services;
using System.Security.Authentication;
using System.Web.Mvc.Filters;
using System.Web;
using TurnKeyEcoSpaceWithModelFromServer;

namespace StreamingAppGenericAPIAndControllers
{
	public class HeaderBasedAuthentication
	{

        /// <summary>
        /// Does nothing when no header name is configured or the header is absent. A present but
        /// empty header still produces a principal with an empty name.
        /// </summary>
        public static void Check(AuthenticationContext filterContext)
        {
            var headername = TurnkeySettingFromFile.TurnKeySetting_HeaderBasedAuthenticationTag;

            if (!string.IsNullOrEmpty(headername))
            {
                var headervalue = GetHeaderContent(headername, filterContext.HttpContext);
                if (headervalue != null)
                {
                    filterContext.Principal = new LocalPrinciple(headervalue);
                }
            }
        }

        /// <summary>
        /// Takes IServiceProvider so that both HttpContextBase and HttpContext can be passed. Any
        /// other context gives null.
        /// </summary>
        private static string GetHeaderContent(string header, System.IServiceProvider context)
        {
            if (context is HttpContextBase)
                return (context as HttpContextBase).Request.Headers[header];
            if (context is HttpContext)
                return (context as HttpContext).Request.Headers[header];
            return null;

        }
        public static void CheckBasicAuthForRest(System.Web.HttpContextBase context, IEcoServiceProvider sp)
        {
            var authheader = GetHeaderContent("Authorization", context);
            string username = null;

            if (!string.IsNullOrEmpty(authheader))
            {
                // On success the login call fills username by reference, and that name becomes the
                // context user.
                if (SysUserManager.CommonAccount_TryLoginBasicHeader(sp, authheader, ref username))
                {
                    context.User = new LocalPrinciple(username);
                }
            }
        }

        /// <summary>
        /// Grab user from header, if is at all used
        /// </summary>
        /// <param name="Context"></param>
        /// <returns>null if header does not exist, else Principal - which might be unauthenticated</returns>
        public static IPrincipal CheckGetUser(HttpContext Context)
        {
            var headername = TurnkeySettingFromFile.TurnKeySetting_HeaderBasedAuthenticationTag;
            if (!string.IsNullOrEmpty(headername))
            {
                var headervalue = GetHeaderContent(headername, Context);
                if (headervalue != null)
                {
                    return new LocalPrinciple(headervalue);
                }
            }
            return null;
        }
    }

	public class LocalIdentity : System.Security.Principal.IIdentity
	{
		public LocalIdentity(string id)
		{
			this.Name = id;
		}
		public string Name { get; private set; }
		public string AuthenticationType { get { return "local"; } }
		/// <summary>
		/// Any LocalIdentity counts as authenticated, whatever its name.
		/// </summary>
		public bool IsAuthenticated { get { return true; } }
	}
	public class LocalPrinciple : System.Security.Principal.IPrincipal
	{
		public LocalPrinciple(string id)
		{
			this.Identity = new LocalIdentity(id);
		}

		public IIdentity Identity { get; private set; }

		public bool IsInRole(string role)
		{
			// Returns false for every role, so role checks never pass for these principals.
			return false;
		}
	}

}
