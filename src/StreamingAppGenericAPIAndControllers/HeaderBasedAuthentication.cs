/*
 * Turns request headers into identities in two ways. A configured custom header's first value is
 * taken as the user name as it stands, or a Basic Authorization header is checked by the user
 * manager. Either way a LocalIdentity, which always reports itself authenticated, is appended to
 * the current principal. The static constructor makes the last identity in the list the
 * principal's primary one, so a header identity takes precedence over a cookie identity already
 * present. CheckGetUser does the same header lookup but returns the identity instead of attaching
 * it.
 */
using System;
using System.Net.Http;
using System.Net;
using System.Runtime;
using System.Security.Claims;
using System.Security.Principal;
using Eco.Handles;
using StreamingApp;
using log4net; // Import log4net classes.
using log4net.Config;
using System.Linq;
using System.Net.Http.Headers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using MDriven.ASPNETIdentity;
using Eco.ObjectRepresentation;

namespace StreamingAppGenericAPIAndControllers
{
        public class HeaderBasedAuthentication
        {
            static HeaderBasedAuthentication()
            {
                // PrimaryIdentitySelector is static, so this applies to every ClaimsPrincipal in
                // the process once this class is first touched: Identity and Name come from the
                // most recently added identity.
                ClaimsPrincipal.PrimaryIdentitySelector = (list) => list.Last();
            }

            public static void Check(ActionExecutingContext filterContext)
            {
                string headerTag = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_HeaderBasedAuthenticationTag;
                // An empty or missing setting turns header-based login off completely.
                if (!String.IsNullOrEmpty(headerTag))
                {
                    string transfer = GetHeaderContent(headerTag, filterContext.HttpContext);
                    if (transfer != null)
                    {
                        var id = new LocalIdentity(transfer);  // local code
                        filterContext.HttpContext.User.AddIdentity(id); //only needed in core, since principal can already have identities (from the microsoft cookie)
                    }
                }
            }
            private static string GetHeaderContent(string header, HttpContext context)
            {
                StringValues headerValues = context.Request.Headers[header];
                // A missing header comes back from the indexer as StringValues.Empty, which gives
                // null here; when the header repeats, only its first value counts.
                if (headerValues != StringValues.Empty && headerValues.Count > 0)
                {
                    return headerValues[0];
                }
                return null;
            }
            public static void CheckBasicAuthForRest(HttpContext context, IEcoServiceProvider sp)
            {
                string authorizationHeader = GetHeaderContent("Authorization", context);
  
                if (!string.IsNullOrEmpty(authorizationHeader))
                {
                    string transfer;
                    // On success, transfer holds the user name to install; on failure the
                    // principal stays as it was.
                    if (SysUserManager.CommonAccount_TryLoginBasicHeader(sp, authorizationHeader, out transfer))
                    {
                        var id = new LocalIdentity(transfer);  // local code
                        context.User.AddIdentity(id); //only needed in core, since principal can already have identities (from the microsoft cookie)
                    }
                }
            }
            /// <summary>
            /// Returns null when the setting is off or the header is absent, and leaves the
            /// context's principal untouched.
            /// </summary>
            public static  ClaimsIdentity CheckGetUser(HttpContext Context)
            {
             
                string headerTag = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_HeaderBasedAuthenticationTag;
                if (!String.IsNullOrEmpty(headerTag))
                {
                    string transfer = GetHeaderContent(headerTag, Context);
                    if (transfer != null)
                    {
                        return new LocalIdentity(transfer);  // local code
                    }
                }
                return null;
            }
        }
    /// <summary>
    /// Identity whose Name is the string it was built with and which counts as authenticated
    /// whatever that string is; it adds no claims of its own.
    /// </summary>
    public class LocalIdentity : ClaimsIdentity
    {
        private string _name;
        public LocalIdentity(string id)
        {
            _name = id;
        }
        public override string Name
        {
            get
            {
                return _name;
            }
        }

        public override bool IsAuthenticated
        {
            get
            {
                return true;
            }
        }
    }
    public class LocalPrinciple : System.Security.Principal.IPrincipal
    {
      public  LocalPrinciple(string id)
        {
            this.Identity = new LocalIdentity(id);
        }

        public IIdentity Identity { get; private set; }

        /// <summary>
        /// No role checks pass for this principal.
        /// </summary>
        public bool IsInRole(string role)
        {
            return false;
        }
    }
}
