/*
 * Refreshes the current user's OpenID Connect access token by posting a refresh_token grant to the
 * configured token endpoint and storing the returned tokens on the user through GraphAPISupport.
 * Both public entry points lead into one private method. The forced variant finds the current user
 * through OCL and skips the expiry check, while RefreshAccessToken refreshes only when the stored
 * token expires within two minutes. Outcomes come back as status strings: a pattern problem, no
 * logged-in user, missing settings, "ok - still valid", "ok", "no tokens", or the endpoint's error
 * body.
 */
using System.Collections.Generic;
using System.Net.Http;
using Eco.ObjectRepresentation;
using MDriven.Net.Http;
using Newtonsoft.Json.Linq;
using Eco.Services;
using System;
using MDriven.ASPNETIdentity;

namespace TurnKeyEcoSpaceWithModelFromServer {
public static class OpenIdConnectAccessToken {

  public static string ForceRefreshAccessTokenOnCurrentUser(
      HttpClient client, Eco.ObjectRepresentation.IEcoServiceProvider sp) {
    // Default for a model without the SysUser pattern; each check that passes replaces it with a
    // more specific status.
    string result = "PatternProblem-SysUser";
    if(SysUserManager.DoWeEvenHaveUserModelPattern(sp)) {
      result = "NoSysUserLoggedIn";
      var currentuser =
          Eco.Services.EcoServiceHelper.GetOclService(sp).Evaluate("SysSingleton.oclSingleton.CurrentUser")
              as IObject;
      // Passing true forces a refresh even while the stored token is still valid.
      if(currentuser != null && !currentuser.IsNull()) {
        result = RefreshAccessTokenOptionToIgnoreTime(client, currentuser, true);
      }
    }
    return result;
  }

  public static string RefreshAccessToken(HttpClient client, IObject currentuser) {
    return RefreshAccessTokenOptionToIgnoreTime(client, currentuser, false);
  }

  //see https://www.oauth.com/oauth2-servers/access-tokens/refreshing-access-tokens/

  private static string RefreshAccessTokenOptionToIgnoreTime(
      HttpClient client, IObject currentuser, bool ignoreTime) {
    // The status narrows as each check passes, and the first check that fails returns the status
    // reached so far.
    string result = "PatternProblem-SysUser";
    if(SysUserManager.DoWeEvenHaveUserModelPattern(currentuser?.ServiceProvider)) {
      result = "NoSysUserLoggedIn";
      if(currentuser != null && currentuser.AsIObject() != null && !currentuser.AsIObject().IsNull()) {
        var TurnKeySetting_OpenID_TokenEndPoint =
            TurnkeySettingFromFile.TurnKeySetting_OpenID_TokenEndPoint; //getting
                                                                        // testing value

        var TurnKeySetting_OpenID_ClientId =
            TurnkeySettingFromFile.TurnKeySetting_OpenID_ClientId; // getting testing
                                                                   // value
        var TurnKeySetting_OpenIDConnectScope =
            TurnkeySettingFromFile
                .TurnKeySetting_OpenIDConnectScope; // our registered scope, enables us
                                                    // to post apps
        var TurnKeySetting_OpenIDConnectRedirectUrl =
            TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectRedirectUrl; // our
                                                                            // OpenIDConnectRedirectPage
        var TurnKeySetting_OpenIDConnectAppSecret =
            TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectAppSecret;
        // Preset so that any empty setting below leaves this message as the result.
        result = "Missing settings TurnKeySetting_OpenID_TokenEndPoint," +
            "TurnKeySetting_OpenID_ClientId,TurnKeySetting_OpenIDConnectScope," +
            "TurnKeySetting_OpenIDConnectRedirectUrl,TurnKeySetting_OpenIDConnectAppSecret";
        if(!string.IsNullOrEmpty(TurnKeySetting_OpenID_TokenEndPoint) &&
            !string.IsNullOrEmpty(TurnKeySetting_OpenID_ClientId) &&
            !string.IsNullOrEmpty(TurnKeySetting_OpenIDConnectScope) &&
            !string.IsNullOrEmpty(TurnKeySetting_OpenIDConnectRedirectUrl) &&
            !string.IsNullOrEmpty(TurnKeySetting_OpenIDConnectAppSecret)) {
          //see https://docs.microsoft.com/en-us/graph/auth-v2-user
          DateTime expiretime;
          string refreshtoken, accesstoken;
          // Reads the stored access token, refresh token and expiry time kept for the
          // "OpenIdConnect" provider.
          GraphAPISupport.GetSysToken(
              currentuser, "OpenIdConnect", out accesstoken, out refreshtoken, out expiretime);
          // Example: a token expiring in 5 minutes is kept and reported as still valid, while one
          // expiring in 1 minute goes on to be refreshed; ignoreTime skips this check.
          if(expiretime > DateTime.Now.AddMinutes(2) && !ignoreTime) {
            result = "ok - still valid";
            return result;
          }

          // Fields of an OAuth 2.0 refresh-token request, sent form-url-encoded; the stored
          // refresh token is what is exchanged.
          var authorizer = new Dictionary<string, string> {
            {"client_id", TurnKeySetting_OpenID_ClientId},
            {"scope", TurnKeySetting_OpenIDConnectScope}, {"refresh_token", refreshtoken},
            {"redirect_uri", TurnKeySetting_OpenIDConnectRedirectUrl},
            {"grant_type", "refresh_token"},
            {"client_secret", TurnKeySetting_OpenIDConnectAppSecret},
          };
          var content = new FormUrlEncodedContent(authorizer);
          // .Result blocks the calling thread until the POST finishes, and again below until the
          // body has been read.
          var readauthorization = client.PostAsync(TurnKeySetting_OpenID_TokenEndPoint, content)
                                      .Result;
          if(readauthorization.IsSuccessStatusCode) {
            string contentans = readauthorization.Content.ReadAsStringAsync().Result;
            var tokenresp = JObject.Parse(contentans);
            var accesstokennew = tokenresp["access_token"].Value<string>();
            var refreshtokennew = tokenresp["refresh_token"]?.Value<string>() ?? refreshtoken;
            result = "no tokens";
            // The new tokens are stored only when both are non-empty (a response without a new
            // refresh token keeps the old one); otherwise "no tokens" is returned and the stored
            // tokens stay as they were.
            if(!string.IsNullOrEmpty(accesstokennew) && !string.IsNullOrEmpty(refreshtokennew)) {
              GraphAPISupport.UpdateSysToken(
                  currentuser, "OpenIdConnect", accesstokennew, refreshtokennew);
              result = "ok";
            }
          } else {
            // On a non-success status the response body itself becomes the result.
            string contentans = readauthorization.Content.ReadAsStringAsync().Result;
            result = contentans;
          }
        }
      }
    }

    return result;
  }
}
}
