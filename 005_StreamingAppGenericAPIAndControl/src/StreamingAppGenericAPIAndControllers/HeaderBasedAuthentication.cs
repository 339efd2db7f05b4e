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
                ClaimsPrincipal.PrimaryIdentitySelector = (list) => list.Last();
            }

            public static void Check(ActionExecutingContext filterContext)
            {
                string hRoot = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_HeaderBasedAuthenticationTag;
                if (!String.IsNullOrEmpty(hRoot))
                {
                    string transfer = GetHeaderContent(hRoot, filterContext.HttpContext);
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
                if (headerValues != StringValues.Empty && headerValues.Count > 0)
                {
                    string msAuthHeader = headerValues[0];
                    return msAuthHeader;
                }
                return null;
            }
            public static void CheckBasicAuthForRest(HttpContext context, IEcoServiceProvider sp)
            {
                string headerName = GetHeaderContent("Authorization", context);
  
                if (!string.IsNullOrEmpty(headerName))
                {
                    string transfer;
                    if (SysUserManager.CommonAccount_TryLoginBasicHeader(sp, headerName, out transfer))
                    {
                        var id = new LocalIdentity(transfer);  // local code
                        context.User.AddIdentity(id); //only needed in core, since principal can already have identities (from the microsoft cookie)
                    }
                }
            }
            public static  ClaimsIdentity CheckGetUser(HttpContext Context)
            {
             
                string hRoot = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_HeaderBasedAuthenticationTag;
                if (!String.IsNullOrEmpty(hRoot))
                {
                    string transfer = GetHeaderContent(hRoot, Context);
                    if (transfer != null)
                    {
                        return new LocalIdentity(transfer);  // local code
                    }
                }
                return null;
            }
        }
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

        public bool IsInRole(string role)
        {
            return false;
        }
    }
}
