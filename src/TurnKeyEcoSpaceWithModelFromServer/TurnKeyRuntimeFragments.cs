/*
 * These are independent runtime helpers for an Eco space built from a model. They read an optional
 * account override from the singleton, choose between MVC, Blazor and Angular navigation from a
 * view's tagged values, and refresh the current user's OpenID Connect tokens. They also let the
 * model editor load, save and render models, supply image dimensions for reports, and add fields
 * to the per-request info. Two classes register themselves from a static constructor, and each has
 * an empty Init method whose only job is to make that constructor run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Eco.Handles;
using Eco.ObjectRepresentation;
using MDriven.Net.Http;
using Eco.Services;
using Newtonsoft.Json.Linq;
using System.Net.Http.Json;
using Eco.ModelLayer;
using ModlrDiagrams;
using Newtonsoft.Json;
using Eco.Modlr.ModelEditor.Logic;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;
using Eco.CSSGridLayout;
using Eco.MVC;
using Modlr.Logic;
using ModlrExtendedModelLayer;
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using SkiaSharp;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using System.Text;

namespace TurnKeyEcoSpaceWithModelFromServer
{
	// Runtime start itemType=hql Fragments/fragment.png
	public static class AccountOverrideLogic
	{
		/// <summary>
		/// This checks that SysSingleton exists and has an AccountOverride feature before it
		/// evaluates the OCL, so a model without this pattern gets an empty string instead of an
		/// evaluation failure.
		/// </summary>
		public static string LookupValue(EcoSpace es)
		{
			var c = es.TypeSystem.AllClasses.GetItemByName("SysSingleton");
			if(c!=null){
				var f = c.AllStructuralFeatures.GetItemByName("AccountOverride");
				if(f!=null){
					return es.GetEcoService<IOclService>().Evaluate("SysSingleton.oclSingleton.AccountOverride").GetValue<string>();
				}
			}
			return "";
		}
	}
	// Runtime end

	// Runtime start itemType=cs Fragments/fragment.png
	public static class Misc
	{
		/// <summary>
		/// Returns false when the view is unknown, when its MVC tag is "true" in any casing, or
		/// when it has no MVC tag and is named index. Every other case returns true, including a
		/// view with no tagged values. For example, "Index" without an MVC tag gives false, while
		/// "Orders" with MVC="false" gives true.
		/// </summary>
		public static bool IsThisNotExplicitMVCNav(string view,EcoSpace es)
		{
			var vm=Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(view,es);
            if(vm==null)
				return false;

            var vmtags=vm.GetRootTaggedValues();
            if(vmtags.TaggedValues!=null)
            {
                var t=vmtags.TaggedValues.GetItemByTag("MVC"); //add key/value TaggedValue to View to declare it as a MVC view
                if(t==null)
	            {
		            if(view.ToLower()=="index")
			            return false;   //special handling of index (navigate to App#index from the Blazor Index page) 
	            }
                if(t!=null)
                {
                    if(t.Value!=null)
                    {
                        if(t.Value.ToLower()=="true")
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
		}
		
		public static bool IsThisBlazorNav(string view,EcoSpace es)
		{
			// Returns true only when the view exists and its BLAZOR tag reads "true" in any
			// casing; a missing tag defaults to "false".
			var vm=Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(view,es);
            if(vm==null)
				return false;

            var vmtags=vm.GetRootTaggedValues();
			if(vmtags.TaggedValues!=null)
			{
				var t=vmtags.TaggedValues.ValueForTag("BLAZOR","false").ToLower(); 
				return t=="true";
			}
			return false;
		}

		public static string GetAngularOrBlazorUrlPart(Eco.ObjectRepresentation.IEcoServiceProvider spToUse)
		{
			// A missing settings service counts as not Blazor, which gives "App#".
			var b=((spToUse.GetEcoService<IMDrivenMiscSettings>()?.GlobalBlazorClient)??false);
			if(b){
				return "appl";
			}
			return "App#";
		}
	}
	// Runtime end

	// Runtime start itemType=cs Fragments/fragment.png
	public static class OpenIdConnectAccessToken
	{
		/// <summary>
		/// Passes ignoreTime as true, so a refresh request is posted even while the stored token is
		/// still valid.
		/// </summary>
		public static string ForceRefreshAccessTokenOnCurrentUser(System.Net.Http.HttpClient client,IEcoServiceProvider sp)
		{
			string result="PatternProblem-SysUser";
            if (SysUserManager.DoWeEvenHaveUserModelPattern(sp))
            {
				result="NoSysUserLoggedIn";
				var usrobj=(sp.GetOclService().Evaluate("SysSingleton.oclSingleton.CurrentUser") as IObject);
				if(usrobj!=null && !(usrobj.IsNull())){
					result=RefreshAccessTokenOptionToIgnoreTime(client,usrobj,true);
                }
            }
			return result;
		}


		/// <summary>
		/// Refreshes only when the stored token expires within two minutes.
		/// </summary>
		public static string RefreshAccessToken(System.Net.Http.HttpClient client,IObject currentuser)
		{
			return RefreshAccessTokenOptionToIgnoreTime(client,currentuser,false);
		}

		/// <summary>
		/// The result is reassigned after each check it passes, so the returned string names the
		/// first stage that stopped the refresh. The stages run from "PatternProblem-SysUser" and
		/// "NoSysUserLoggedIn", through the missing-settings message and "ok - still valid", to the
		/// server's error body, "no tokens" or "ok".
		/// </summary>
		private static string RefreshAccessTokenOptionToIgnoreTime(System.Net.Http.HttpClient client,IObject currentuser,bool ignoreTime)
		{
			string result="PatternProblem-SysUser";
			// A null user gives no service provider, so no user model pattern is found.
			var spToUse=currentuser?.ServiceProvider;
            if (SysUserManager.DoWeEvenHaveUserModelPattern(spToUse))
            {
				result="NoSysUserLoggedIn";
				if(currentuser!=null && currentuser.AsIObject()!=null && !(currentuser.AsIObject().IsNull()))
				{
					string tokenendpoint=TurnkeySettingFromFile.TurnKeySetting_OpenID_TokenEndPoint;

					string clientid=TurnkeySettingFromFile.TurnKeySetting_OpenID_ClientId;
					string scope=TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectScope;
					string redirecturi=TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectRedirectUrl;
					string secret=TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectAppSecret;
					result="Missing settings TurnKeySetting_OpenID_TokenEndPoint,TurnKeySetting_OpenID_ClientId,TurnKeySetting_OpenIDConnectScope,TurnKeySetting_OpenIDConnectRedirectUrl,TurnKeySetting_OpenIDConnectAppSecret";
					// All five settings must be non-empty, otherwise the missing-settings message
					// is returned.
					if(!string.IsNullOrEmpty(tokenendpoint) && !string.IsNullOrEmpty(clientid) && !string.IsNullOrEmpty(scope) && !string.IsNullOrEmpty(redirecturi) && !string.IsNullOrEmpty(secret) )
					{
						string refreshToken,accessToken;
						DateTime expairy;
						GraphAPISupport.GetSysToken(currentuser,"OpenIdConnect",out accessToken,out refreshToken,out expairy);
						// With an expiry of now plus 5 minutes and ignoreTime false, this returns
						// "ok - still valid" without a request. An expiry of now plus 1 minute
						// goes on to refresh.
						if(expairy>DateTime.Now.AddMinutes(2) && !ignoreTime)
						{
							result="ok - still valid";
							return result;
						}
						// This is the OAuth 2.0 refresh_token grant, sent as a form-urlencoded
						// body to the token endpoint.
						var parameters = new Dictionary<string, string> {
							{ "client_id", clientid },
							{ "scope", scope },
							{ "refresh_token", refreshToken },
							{ "redirect_uri",  redirecturi},
							{ "grant_type", "refresh_token" }, 
							{ "client_secret", secret }
						};
						var encodedContent = new FormUrlEncodedContent(parameters);

						// Blocks synchronously on the post and, below, on reading the response
						// body.
						HttpResponseMessage response =
							client.PostAsync(tokenendpoint, encodedContent).Result;
						if (response.IsSuccessStatusCode)
						{
							var responseContent = response.Content.ReadAsStringAsync().Result;
							var tokenJson = JObject.Parse(responseContent);
			
							// The access token is read without a null check, unlike the refresh
							// token on the next line.
							string atok = tokenJson["access_token"].Value<string>();
							var rtok = tokenJson["refresh_token"]?.Value<string>() ?? refreshToken;

							result="no tokens";
							// A response without a new refresh token keeps the old one.
							if(!string.IsNullOrEmpty(atok) && !string.IsNullOrEmpty(rtok))
							{
								// Stores the new pair on the user under the "OpenIdConnect" key,
								// where GetSysToken read it.
								GraphAPISupport.UpdateSysToken(currentuser,"OpenIdConnect",atok,rtok);
								result="ok";
							}
						}else{
							// On a non-success status, the response body itself becomes the return
							// value and the stored tokens stay unchanged.
							var responseContent = response.Content.ReadAsStringAsync().Result;
							result=responseContent;
						} //there is nothing we can do - user will be logged out							
					} //not configured settings - no refresh
				}  //no current user - no refresh
            }  //no user model - no refresh
			return result;
		}
	}
	// Runtime end

	// Runtime start itemType=cs Fragments/fragment.png

	public class ModlrRebelBridge : ModlrExtendedModelLayer.IMDrivenRebelFileHandler
	{
		/// <summary>
		/// Registers one instance as the model layer's file handler; calling Init first guarantees
		/// this has happened.
		/// </summary>
		static ModlrRebelBridge()
		{
			EcoModelLayerSpace_WithDiagrams.MDrivenRebelFileHandler=new ModlrRebelBridge();
		}
		public static void Init(){}


		///// Rebel support
		public string GetVMHtmlForDesign(EcoModelLayerSpace_WithDiagrams es, Span sp)
		{
			// Builds a type system from the model and runs the span's view model creator through a
			// CSS grid creator with the Angular renderer, which writes the design HTML into sb.
			var sb = new StringBuilder();
			string roomname="";
			var vmrts=Eco.Modlr.ModelEditor.Logic.ModlrRunStuff.SpanToViewModelRTCreator(sp,ref roomname);
			
			
			var tscrea=Eco.Modlr.ModelEditor.Logic.ModlrRunStuff.ModelToTypeSystem(es,"",out var tsservice);
            var sp2=Eco.Modlr.ModelEditor.Logic.ModlrRunStuff.WrapTypeSystemServiceInSP(tsservice);

			var awr=new Eco.MVC.AngularControlRenderer();
			var c=new CSSGridViewUICreator(awr,sb,vmrts);
			var vm=vmrts.Iterate(null,c,"DesignInProgress",null,null,null,sp2,false);

			
		    // For each span, this records the identities of columns in non-admin view model
		    // classes that lack a display position. The set is cleared and refilled on every
		    // render.
		    if(!_dictForSpanColumnsWithoutDisplayPos.ContainsKey(sp))_dictForSpanColumnsWithoutDisplayPos.Add(sp,new HashSet<string>());

		    _dictForSpanColumnsWithoutDisplayPos[sp].Clear();
		    foreach(var vmc in vm.AllViewModelClasses.Values){
		    	if(!vmc.IsAdmin){
		    		foreach(var vmcl in vmc.Columns){
		    			if(!vmcl.HasDisplayPosition(false))
		    				_dictForSpanColumnsWithoutDisplayPos[sp].Add(vmcl.Identity);
		    		}
		    	}
		    }

		    return sb.ToString();
		}



		/// <summary>
		/// Keyed by span; entries are reset on each render and never removed.
		/// </summary>
		private Dictionary<Span,HashSet<string>> _dictForSpanColumnsWithoutDisplayPos = new Dictionary<Span, HashSet<string>>();
		/// <summary>
		/// Answers from the last GetVMHtmlForDesign for the column's owning span. It returns false
		/// when that span has not been rendered or the column has no span nesting base.
		/// </summary>
		public bool SpanColumnDoesNotHaveDisplayPosition(EcoModelLayerSpace_WithDiagrams es, Column c)
		{
		   if((_dictForSpanColumnsWithoutDisplayPos!=null) && (c.SpanNestingBase!=null) && 
		   	   (_dictForSpanColumnsWithoutDisplayPos.TryGetValue(c.SpanNestingBase.OwningSpan,out var hs)))
		   {
		   	return hs.Contains(c.id);
		   }
		   return false;
		}

		public void LoadModlrBytes(EcoModelLayerSpace_WithDiagrams es, byte[] bytes, bool replaceexisting)
		{
			// Removes the AllInstances of the type system's first class, keeping any
			// ModlrSingleton so load-time data can be stored on it.
			if(replaceexisting)
			{
				//delete all instances (but singleton)
				var cl=es.TypeSystem.AllClasses[0];
				var l=es.Ocl.Evaluate(cl.Name+".AllInstances") as IObjectList;
				var pos=l.Count;
			    // Walks backwards, and the i < l.Count check skips any index past the end if the
			    // list shrinks while objects are deleted.
			    for (var i = pos - 1; i >= 0; i--)
			    {
			        if (i < l.Count)
			        {
			            var o = l[i];

						if(o.UmlClass.Name!="ModlrSingleton") //do not delete Singleton to allow storing load time json
						{
							if (!o.Deleted) o.Delete();
						}
			        }
			    }
			}
		    // Loads the bytes from memory into the same space, on top of what remains after any
		    // deletion.
		    var ms= new MemoryStream(bytes);            
		    Modlr.Logic.ModlrFileHandler.LoadModlrFile(es, ms, true, false, "");
		}

		public byte[] SaveModlrBytes(EcoModelLayerSpace_WithDiagrams es)
		{
			// Saves through a temporary file because the save routine takes a path; the bytes are
			// read back and the file is deleted.
			var tf=Path.GetTempFileName();
		    Modlr.Logic.ModlrFileHandler.SaveModlrFile(es, tf, true, true, false, null, null);
		    var result=File.ReadAllBytes(tf);
            File.Delete(tf);
		    return result;
		}
	}
    // Runtime end

    // Runtime start itemType=cs Fragments/fragment.png
    public static class ImageInReports
    {
	    /// <summary>
	    /// Attaches the hook when the class is first used, and Init exists to trigger that.
	    /// </summary>
	    static ImageInReports()
	    {
		    Eco.ViewModel.Runtime.ImageInfo.HookToGetImageWidthAndHeightFromBase64+=HookToGetImageWidthAndHeightFromBase64;
	    }
	    
	    internal static void Init(){} //block the static constructor from being removed
	    
	    /// <summary>
	    /// Reads the image data with SKCodec to fill in width and height, and sets Dpi to a fixed
	    /// 96. Data that SKCodec cannot decode leaves the ImageInfo unchanged.
	    /// </summary>
	    private static void  HookToGetImageWidthAndHeightFromBase64(object sender, System.EventArgs e)
	    {
		    if (sender is ImageInfo ii)
		    {
			    using var str = new SKMemoryStream(ii.ImageData);
            
			    using var codec = SKCodec.Create(str);
            
			    if (codec != null)
			    {
				    var iinfo=codec.Info;
				    ii.Width = iinfo.Width;
				    ii.Height = iinfo.Height;
				    ii.Dpi = 96;
			    }
		    }

	    }
    }
    // Runtime end

    // Runtime start itemType=cs Fragments/fragment.png
    public class TurnKeyEcoSpaceRequestInfo : EcoSpaceRequestInfo
	{
		/// <summary>
		/// Per-request details added on top of the base request info.
		/// </summary>
		public string databaseID;
		public string UserName;
		public string SessionID;
		public string RemoteIP;
	}
	// Runtime end
}
