/*
 * Sets up an ASP.NET Core host for an MDriven Turnkey application. ConfigureServices registers
 * Identity stores, cookie authentication with optional OpenID Connect, Microsoft, Facebook and
 * Google logins, MVC and Razor with runtime compilation, session, Newtonsoft JSON, localization,
 * server-side Blazor and SignalR, and takes its switches from static TurnkeySettingFromFile
 * values. The static DoMDrivenSettingsInit fills those values from App_Data. Configure then builds
 * the middleware pipeline and route table and only afterwards calls DoMDrivenServerPointingInit,
 * which needs the IHttpContextAccessor that Configure resolves first. That step fixes the
 * application and MDriven Server URLs, and an optional App_Data/MDrivenServerOverride.xml can
 * replace them and set prototype paths and credentials.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using AppCompleteGenericCommon;
using Eco.MVC;
using Eco.ViewModel.Runtime;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Linq;
using System.Runtime;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.Components.WebAssembly.Server;
using System.Reflection;
using System.IdentityModel.Tokens.Jwt;
using MDriven.ASPNETIdentity;
using MDriven.ASPNETIdentity.core;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using StreamingApp;
using StreamingAppGenericAPIAndControllers;
using TurnKeyEcoSpaceWithModelFromServer;
using static AppCompleteGenericCommon.Common;

namespace WebApplication
{
    public class Startup
    {
        private string _hostip;

        /// <summary>
        /// Kept from construction: ConfigureServices builds the session cookie suffix from its
        /// WebRootPath and hands its ContentRootFileProvider to the Razor file provider.
        /// </summary>
        private IWebHostEnvironment _HostingEnvironment;
        // Set to true if you want to run HTTP without issues
        public static bool USEHTTPNOTHTTPS { get; set; }

        /// <summary>
        /// Cannot be filled in the constructor because the service provider only exists once
        /// Configure runs; DoMDrivenServerPointingInit passes it to MapPathService, so that method
        /// must run after Configure has set it.
        /// </summary>
        private IHttpContextAccessor _HttpContextAccessor;

        public Startup(IWebHostEnvironment env, Microsoft.Extensions.Configuration.IConfiguration configuration, string hostip)
        {
            _HostingEnvironment = env;
            Configuration = configuration;
            _hostip = hostip;
        }

        public Microsoft.Extensions.Configuration.IConfiguration Configuration { get; }


        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Turns the web root path into a cookie-name suffix by removing colons, backslashes,
            // spaces, hyphens and slashes and folding å, ä and ö to a and o. For example,
            // "C:\Apps\My-Site\wwwroot" becomes "CAppsMySitewwwroot", so apps in different folders
            // on one machine get different session cookie names.
            var appuniqueCookiePostfix = _HostingEnvironment.WebRootPath.Replace(":", "")
                .Replace(@"\", "")
                .Replace(@" ", "")
                .Replace(@"-", "")
                .Replace(@"/", "")
                .Replace("å", "a")
                .Replace("ä", "a")
                .Replace("ö", "o");

            // Changes the garbage collector mode for the whole process, not per request, to the
            // interactive (concurrent) latency mode.
            GCSettings.LatencyMode = GCLatencyMode.Interactive;

            // Needed so that Configure can later resolve IHttpContextAccessor from the application
            // services.
            services.AddHttpContextAccessor();

            // These stores are scoped, so each request gets its own store and user manager
            // instances; AddIdentity below uses them for SysUserAdaptor and SysRoleAdaptor.
            services.AddScoped<IUserStore<SysUserAdaptor>, SysUserAdaptorStore>();
            services.AddScoped<IRoleStore<SysRoleAdaptor>, SysRoleAdaptorStore>();
            services.AddScoped<SysUserManager>();
            ImplementationOfPasswordHashing.Init();

            // AddDefaultUI supplies the stock Identity Razor pages, and AddDefaultTokenProviders
            // supplies the token generators for flows such as password reset.
            services.AddIdentity<SysUserAdaptor, SysRoleAdaptor>()
                .AddDefaultUI()
                .AddDefaultTokenProviders();

            // "Cookies" becomes the default scheme. The same name is registered by AddCookie below
            // and used as the OpenID SignInScheme, so the three names must stay identical.
            AuthenticationBuilder authBuilder = services.AddAuthentication("Cookies");

            // Each external login is added only when its authority or client id setting is
            // non-empty; an empty setting leaves that provider out of the scheme list entirely.
            if (!string.IsNullOrEmpty(TurnkeySettingFromFile.TurnKeySetting_OpenID_Authority))
            {
                authBuilder.AddOpenIdConnect(options => { ConfigureOpenIdConnectOptions(options); });
            }
            if (!string.IsNullOrEmpty(TurnkeySettingFromFile.TurnKeySetting_MicrosoftAuthentication_ClientId))
            {
                authBuilder.AddMicrosoftAccount(options =>
                {
                    options.ClientId = TurnkeySettingFromFile.TurnKeySetting_MicrosoftAuthentication_ClientId;
                    options.ClientSecret = TurnkeySettingFromFile.TurnKeySetting_MicrosoftAuthentication_ClientSecret;
                });
            }

            if (!string.IsNullOrEmpty(TurnkeySettingFromFile.TurnKeySetting_FacebookAuthentication_ClientId))
            {
                authBuilder.AddFacebook(options =>
                {
                    options.AppId = TurnkeySettingFromFile.TurnKeySetting_FacebookAuthentication_ClientId;
                    options.AppSecret = TurnkeySettingFromFile.TurnKeySetting_FacebookAuthentication_ClientSecret;
                });
            }

            if (!string.IsNullOrEmpty(TurnkeySettingFromFile.TurnKeySetting_GoogleAuthentication_ClientId))
            {
                authBuilder.AddGoogle(options =>
                {
                    options.ClientId = TurnkeySettingFromFile.TurnKeySetting_GoogleAuthentication_ClientId;
                    options.ClientSecret = TurnkeySettingFromFile.TurnKeySetting_GoogleAuthentication_ClientSecret;
                });
            }
          
            // Affects the Identity application cookie, not the "Cookies" scheme. The name is
            // overridden only when ApplicationName is set, with spaces turned into underscores, so
            // "My App" gives ".Identity.My_App". Expiry is one day either way.
            services.ConfigureApplicationCookie(options =>
            {
               if(!string.IsNullOrEmpty(TurnkeySettingFromFile.TurnKeySetting_ApplicationName))
                options.Cookie.Name =".Identity." + TurnkeySettingFromFile.TurnKeySetting_ApplicationName.Replace(" ", "_");
                options.ExpireTimeSpan = TimeSpan.FromDays(1);
                });

            // An empty options block leaves the default scheme's cookie with framework defaults
            // for name, path and expiry.
            authBuilder.AddCookie("Cookies", options =>
                {
                });

            // Copies two login flags into a static holder before any request runs, so later login
            // handling can read them without the settings file.
            OpenIdExtraSettings.AllowUserToChooseSocialLoginEmail = TurnkeySettingFromFile.TurnKeySetting_AllowUserToChooseSocialLoginEmail;
            OpenIdExtraSettings.SkipExternalAccountConfirmationScreen = TurnkeySettingFromFile.TurnKeySetting_SkipExternalAccountConfirmationScreen;

            // Because the predicate returns false for every request, non-essential cookies are
            // written without first asking for consent.
            services.Configure<CookiePolicyOptions>(options =>
            {
                // This lambda determines whether user consent for non-essential cookies is needed for a given request.
                options.CheckConsentNeeded = context => false;
            });

            // The security stamp is checked only once per 24 hours, so a change that rotates the
            // stamp, such as a password reset, can take up to a day to end other signed-in
            // sessions.
            services.Configure<SecurityStampValidatorOptions>(o => o.ValidationInterval = TimeSpan.FromHours(24));

            services.AddMemoryCache();
            // The builder is kept so that the later AddRazorOptions and AddNewtonsoftJson calls
            // extend this same MVC registration.
            var builder =
                services.AddMvc(options =>
                {
                        // Stops model validation from descending into VMClass instances and their
                        // properties during binding.
                        options.ModelMetadataDetailsProviders.Add(
                            new Microsoft.AspNetCore.Mvc.ModelBinding.SuppressChildValidationMetadataProvider(typeof(VMClass)));
                })
                    .AddSessionStateTempDataProvider();

            // Removes the default runtime-compilation file providers and installs only the MDriven
            // provider, built over the content root and the current directory, so every view must
            // be found through it.
            services.Configure<Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation.MvcRazorRuntimeCompilationOptions>(options =>
            {
                options.FileProviders.Clear();
                var filep = new MDrivenMVCCoreFileProvider(_HostingEnvironment.ContentRootFileProvider, Directory.GetCurrentDirectory());
                options.FileProviders.Add(filep);
            });


            services.Configure<FormOptions>(x =>
            {
                // Int32.MaxValue effectively lifts the limit on multipart form bodies, so large
                // uploads are accepted.
                x.MultipartBodyLengthLimit = Int32.MaxValue;
            });

            services.AddRazorPages()
                .AddRazorRuntimeCompilation();

            builder.AddRazorOptions(options =>
            {
            });


            // The session cookie name combines a fixed prefix with the path suffix computed above,
            // and the chosen name is written to the central log once the options are built.
            services.AddSession(opts =>
            {
                var cookieName = ".TurnkeySessionCookie_" + appuniqueCookiePostfix;
                AppCompleteGenericCommon.Common.CentralLogging("Will use CookieName:" + cookieName);
                opts.Cookie.Name = cookieName;
            });

            // Sets the process-wide default for JsonConvert calls; DefaultContractResolver keeps
            // property names as declared instead of camel-casing them.
            JsonConvert.DefaultSettings = () =>
            new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver()
            };

            // The same resolver is set on the MVC builder and again for controllers, controllers
            // with views and Razor pages, so every output path serializes with unchanged property
            // names.
            builder.AddNewtonsoftJson(options => options.SerializerSettings.ContractResolver = new DefaultContractResolver());

            services.AddControllers().AddNewtonsoftJson(options => options.SerializerSettings.ContractResolver = new DefaultContractResolver());
            services.AddControllersWithViews().AddNewtonsoftJson(options => options.SerializerSettings.ContractResolver = new DefaultContractResolver());
            services.AddRazorPages().AddNewtonsoftJson(options => options.SerializerSettings.ContractResolver = new DefaultContractResolver());

            services.Configure<Microsoft.AspNetCore.Builder.RequestLocalizationOptions>(options => 
            {
                // Inserted at position 0, so it runs ahead of the query-string, cookie and header
                // culture providers. It takes the first comma-separated entry of Accept-Language
                // as written: "sv-SE,sv;q=0.9,en;q=0.8" gives "sv-SE" for both culture and UI
                // culture, and a missing header gives "en".
                options.RequestCultureProviders.Insert(0, new Microsoft.AspNetCore.Localization.CustomRequestCultureProvider(context =>
                {
                    var lang = context.Request.Headers["Accept-Language"].ToString();
                    var c = lang.Split(',').FirstOrDefault();
                    var langquality = string.IsNullOrEmpty(c) ? "en" : c;
                    return Task.FromResult(new ProviderCultureResult(langquality, langquality));
                }));
            });
            services.Configure<CircuitOptions>(options =>
            {
                options.DetailedErrors = true;
            });
           
            // One handler instance is shared by every circuit, while StreamingAppScopedService is
            // created once per circuit because Blazor Server scopes follow circuits.
            services.AddSingleton<CircuitHandler>(new StreamingAppCircuitHandler());
            services.AddScoped<StreamingAppScopedService>();
            services.AddServerSideBlazor().AddHubOptions(options => 
            {
                options.MaximumReceiveMessageSize = Int32.MaxValue;
            });
            services.AddSignalR();

            // Builds "<current directory>/EXT_LateBoundAssembly" with the platform separator, for
            // example "/app/EXT_LateBoundAssembly" on Linux, and passes it to the eco space
            // wrapper.
            var lateBoundAssemblyPath = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar +
                     "EXT_LateBoundAssembly";
            TurnKeyEcoSpaceWrapper.InitExternalLateBound(lateBoundAssemblyPath);

            // Adds HttpClient only when nothing has registered one yet. Each scope then gets a
            // client whose base address is the app's base URI, so relative URLs work on the server
            // the same way they do in WebAssembly.
            if (!services.Any(x => x.ServiceType == typeof(HttpClient)))
            {
                // Setup HttpClient for server side in a client side compatible fashion
                services.AddScoped<HttpClient>(s =>
                {
                    // Creating the URI helper needs to wait until the JS Runtime is initialized, so defer it.
                    var uriHelper = s.GetRequiredService<NavigationManager>();
                    return new HttpClient
                    {
                        BaseAddress = new Uri(uriHelper.BaseUri)
                    };
                });
            }
        }

        /// <summary>
        /// Called only when the OpenID authority setting is non-empty, and it reads all of its
        /// values from TurnkeySettingFromFile.
        /// </summary>
        private void ConfigureOpenIdConnectOptions(OpenIdConnectOptions options)
        {
            // No SameSite attribute is written on the nonce and correlation cookies, so browser
            // defaults apply when the provider posts the response back.
            options.NonceCookie.SameSite = SameSiteMode.Unspecified;
            options.CorrelationCookie.SameSite = SameSiteMode.Unspecified;

            options.MetadataAddress = ((TurnkeySettingFromFile.TurnKeySetting_OpenID_Authority + @"/.well-known/openid-configuration").Replace("//.well", "/.well"));


            // The provider returns its response as a form POST to the callback rather than in the
            // query string.
            options.AuthenticationMethod = OpenIdConnectRedirectBehavior.FormPost;
            options.ClientId = TurnkeySettingFromFile.TurnKeySetting_OpenID_ClientId;
            options.Authority = TurnkeySettingFromFile.TurnKeySetting_OpenID_Authority;
            options.ClientSecret = TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectAppSecret;
            // SaveTokens stores the received tokens in the authentication properties of the
            // sign-in cookie, so they can be read later for the user.
            options.SaveTokens = true;
            // The hybrid response type is only the default; a non-empty OpenIDConnectResponseType
            // setting replaces it at the end of this method.
            options.ResponseType = "code id_token"; // or "id_token", depending on the server & client configuration
            options.UsePkce = true;
            // With UseTokenLifetime the sign-in cookie expires when the token does, instead of
            // following the cookie's own expiry.
            options.UseTokenLifetime = true;
            options.SignInScheme = "Cookies";
            // The user has ten minutes at the identity provider before the round trip is rejected.
            options.RemoteAuthenticationTimeout = TimeSpan.FromMinutes(10);


            if (TurnkeySettingFromFile.TurnKeySetting_ShowPII)
                Microsoft.IdentityModel.Logging.IdentityModelEventSource.ShowPII = true;


            // Returns without calling HandleResponse, so the handler's default remote-failure
            // processing still takes place.
            options.Events.OnRemoteFailure = context =>
            {
                return Task.FromResult(0);
            };
            // Logs the error and calls HandleResponse so the handler stops its own processing,
            // then sends the browser to the error page with the message URL-escaped; a null
            // message becomes an empty string.
            options.Events.OnAuthenticationFailed = context =>
            {
                CentralLogging("OpenId AuthenticationFailed " + context.Exception.Message);
                context.HandleResponse();
                context.Response.Redirect("/Error/Error?message=" + Uri.EscapeDataString(context.Exception.Message ?? string.Empty));
                return Task.FromResult(0);
            };
            // Only logs what arrived. When no JwtSecurityToken came with the authorization
            // response, the handler goes on to redeem the code at the token endpoint.
            options.Events.OnAuthorizationCodeReceived = context =>
            {
                CentralLogging("OpenId AuthorizationCodeReceived1 " + (string.IsNullOrEmpty(context.TokenEndpointRequest.Code) ? "without code" : "with code"));
                var token = context.JwtSecurityToken;
                if (token != null && token.Payload != null)
                {
                    CentralLogging("OpenId AuthorizationCodeReceived Payload " + token.Payload.SerializeToJson());
                }
                else
                {
                    if (token != null)
                    {
                        CentralLogging("OpenId AuthorizationCodeReceived token not null");
                        if (token.Payload == null)
                            CentralLogging("OpenId AuthorizationCodeReceived token.Payload is null");
                    }
                    else
                    {
                        CentralLogging("OpenId AuthorizationCodeReceived token is null - probably just asking for code - will redeem code");
                    }
                }

                return Task.FromResult(0);
            };
            // Copies the access token's claims onto the signed-in identity, but only when both an
            // id token and an access token came back. ReadJwtToken decodes the token's payload and
            // throws if the access token is not in JWT format. AddClaims appends, so a claim type
            // already on the identity can then appear twice.
            options.Events.OnTokenValidated = context =>
            {
                CentralLogging("OpenId SecurityTokenValidated ");

                var idToken = context.ProtocolMessage.IdToken;
                var accessToken = context.ProtocolMessage.AccessToken;
                if (!string.IsNullOrEmpty(idToken))
                {
                    CentralLogging("OpenId SecurityTokenValidated idtoken received");
                    if (!string.IsNullOrEmpty(accessToken))
                    {
                        CentralLogging("OpenId SecurityTokenValidated AccessToken received");
                        var handler = new JwtSecurityTokenHandler();

                        var accessTokenClaims = handler.ReadJwtToken(accessToken);
                        if (accessTokenClaims != null)
                        {
                            CentralLogging("OpenId SecurityTokenValidated AccessTokenClaims " + accessTokenClaims.Payload.SerializeToJson());
                            if (context.Principal != null && context.Principal.Identity != null)
                            {
                                CentralLogging("OpenId SecurityTokenValidated Adding AccessTokenClaims to user " + context.Principal.Identity.GetUserId());
                                if (context.Principal.Identity is ClaimsIdentity claimsIdentity)
                                    claimsIdentity.AddClaims(accessTokenClaims.Claims);
                            }
                        }
                    }
                }

                return Task.FromResult(0);
            };

            // When a redirect URL is configured it replaces the callback URI sent to the provider,
            // for example when the app sits behind a proxy with a different public address.
            options.Events.OnRedirectToIdentityProvider = n =>
            {
                if (!string.IsNullOrEmpty(TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectRedirectUrl))
                    n.ProtocolMessage.RedirectUri = TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectRedirectUrl;
                return Task.FromResult(0);
            };
            options.Events.OnTokenResponseReceived = context =>
            {
                CentralLogging("OpenId OnTokenResponseReceived ");
                return Task.FromResult(0);
            };
            options.Events.OnMessageReceived = n =>
            {
                return Task.FromResult(0);
            };
            // The defaults are "openid" and "profile". A non-empty scope setting clears them and
            // splits on single spaces, so "openid email api" yields exactly those three scopes and
            // no default scope is kept.
            options.Scope.Add("openid");
            options.Scope.Add("profile");

            if (!string.IsNullOrEmpty(TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectScope))
            {
                options.Scope.Clear();
                var scopes = TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectScope.Split(' ');
                foreach (var s in scopes)
                    options.Scope.Add(s);
            }

            // Runs last, so a configured response type wins over the "code id_token" set earlier.
            if (!string.IsNullOrEmpty(TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectResponseType))
                options.ResponseType = TurnkeySettingFromFile.TurnKeySetting_OpenIDConnectResponseType;
        }


        /// <summary>
        /// The order matters: the web root is set first because the next two MapPath calls resolve
        /// "~/logs" and "App_Data" against it.
        /// </summary>
        public static void DoMDrivenSettingsInit()
        {
            MapPathService.InitApplicationWebRootPath(Directory.GetCurrentDirectory());
            LogUsageTurnkey.InitLogPath(MapPathService.MapPath("~/logs"));
            TurnkeySettingFromFile.InitTurnkeySettings(MapPathService.MapPath("App_Data"));
        }
        /// <summary>
        /// After logging a selection of settings, it routes CommonLogHook output through DebugLog
        /// and ViewModel log entries straight to CentralLogging.
        /// </summary>
        public static void LogMDrivenSettings()
        {
            CentralLogging("Turnkey settings (selection)");
            CentralLogging("  ApplicationName: " + TurnkeySettingFromFile.TurnKeySetting_ApplicationName);
            CentralLogging($"  ShowDebugInfo: {TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfo}");
            CentralLogging($"  TurnkeyTimeoutMinutes: {TurnkeySettingFromFile.TurnKeySetting_TurnkeyTimeoutMinutes}");
            CentralLogging($"  HidePasswordLogin: {TurnkeySettingFromFile.TurnKeySetting_HidePasswordLogin}");
            CentralLogging($"  HideExternalLogin: {TurnkeySettingFromFile.TurnKeySetting_HideExternalLogin}");
            CentralLogging($"  HideRegistration: {TurnkeySettingFromFile.TurnKeySetting_HideRegistration}");
            CentralLogging($"  ApplicationNameAsMenu: {TurnkeySettingFromFile.TurnKeySetting_ApplicationNameAsMenu}");
            CentralLogging("  CurrentUserViewModel: " + TurnkeySettingFromFile.TurnKeySetting_CurrentUserViewModel);
            CentralLogging("  AfterLogOutUrl: " + TurnkeySettingFromFile.TurnKeySetting_AfterLogOutUrl);
            CentralLogging($"  UseAngularJSComponents: {RenderSettings.UseAngularJSComponents}");

            CommonLogHook.LoggerAction = DebugLog;
            ViewModel.OnLogEntry = CentralLogging;
        }

        /// <summary>
        /// The prefix marks these lines in the shared log as coming from CommonLogHook.
        /// </summary>
        private static void DebugLog(string message)
        {
            CentralLogging("EXTRATRACEFORFINDINGISSUES: " + message);
        }

        /// <summary>
        /// Public and static so it can be assigned before Configure runs;
        /// DoMDrivenServerPointingInit passes it to GetTheApplicationVirtualPath to work out the
        /// application URL.
        /// </summary>
        public static string BestKnownAddressForThisHost = "http://localhost:12346/";
        /// <summary>
        /// Works out the application URL, then the MDriven Server URL and credentials, applying the
        /// optional override file. It publishes the results through Common and the static
        /// AccountControllerBase members, and it registers a deferred initializer for the
        /// manage-user URL.
        /// </summary>
        private void DoMDrivenServerPointingInit()
        {
            // Empty credentials mean "not overridden". They are copied into the settings further
            // down only if the override file supplies a password.
            var pw = "";
            var user = "";

            var turnkeyurl =
                 TurnkeySettingFromFile.GetTheApplicationVirtualPath(BestKnownAddressForThisHost);

            Common.SetApplicationServerUrl(turnkeyurl);
            // The application URL is also the address the account controller treats as local when
            // it checks redirect targets.
            AccountControllerBase<Eco.Handles.DefaultEcoSpace,MDriven.ASPNETIdentity.SysUserInModelImplementation>.UrlToTreatAsLocal = Common.GetApplicationServerUrl();

            MapPathService.InitApplicationVirtualPath( _HttpContextAccessor);

            // Default server endpoint: "/__MDrivenServer" is appended to the application URL, and
            // the override file can replace the whole value.
            string mdrivenserverurl = turnkeyurl + "/__MDrivenServer";

            // if override file exists it must have another setting - will override....
            string mappath = MapPathService.MapPath("App_Data/MDrivenServerOverride.xml");
            // The override needs a root element with a child named MDrivenServerOverride. If the
            // file, root or element is missing, every default above is kept.
            if (File.Exists(mappath))
            {
                var doc = XDocument.Load(mappath);
                if (doc != null)
                {
                    if (doc.Root != null)
                    {
                        {
                            var elem = doc.Root.Element("MDrivenServerOverride");
                            if (elem != null)
                            {
                                var value = elem.Value;
                                if (value != null)
                                {
                                    // XElement.Value is never null, so an empty element replaces
                                    // the URL with an empty string. Configure then skips printing
                                    // the server URL.
                                    mdrivenserverurl = elem.Value;

                                    XAttribute attUser = elem.Attribute("MDrivenServerUSER");
                                    if (attUser != null && !string.IsNullOrEmpty(attUser.Value))
                                        user = attUser.Value;

                                    XAttribute attPwd = elem.Attribute("MDrivenServerPWD");
                                    if (attPwd != null && !string.IsNullOrEmpty(attPwd.Value))
                                        pw = attPwd.Value;

                                    XAttribute attPrototypePath = elem.Attribute("PrototypeWithMDrivenDesignerInPath");

                                    // Defaults to true, and only the exact text "False" turns it
                                    // off; "false" leaves it on. It is used only when
                                    // PrototypeWithMDrivenDesignerInPath is also given.
                                    var copyassetstk = true;
                                    XAttribute attcopyassetstk = elem.Attribute("CopyAssetsTKOnStart");
                                    if (attcopyassetstk != null && attcopyassetstk.Value == "False")
                                        copyassetstk = false;

                                    // Compared case-insensitively, so "True" and "TRUE" both
                                    // switch SignalR off for the realtime subscriber.
                                    XAttribute attSkipSignalR = elem.Attribute("SkipSignalR");
                                    if (attSkipSignalR != null && attSkipSignalR.Value != null && attSkipSignalR.Value.ToLower() == "true")
                                        MDriven.Net.Http.RealtimeStateSubscriberService.SkipSignalR = true;

                                    if (attPrototypePath != null && !string.IsNullOrEmpty(attPrototypePath.Value))
                                    {
                                        TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator
                                            .SetPrototypeWithMDrivenDesignerInPath(attPrototypePath.Value, copyassetstk);
                                    }

                                    XAttribute attCodeDressOverride = elem.Attribute("CodeDressOverride");
                                    if (attCodeDressOverride != null && !string.IsNullOrEmpty(attCodeDressOverride.Value))
                                    {
                                        TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator
                                            .SetCodeDressOverridePath(attCodeDressOverride.Value);
                                    }

                                    // Rebel mode is turned on only by a value that reads "true" in
                                    // any letter case; any other value is ignored.
                                    XAttribute attRebel = elem.Attribute("MDrivenDesignerRebel");
                                    if (attRebel != null && !string.IsNullOrEmpty(attRebel.Value) &&
                                        attRebel.Value.ToLower() == "true")
                                    {
                                        TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator
                                            .SetMDrivenDesignerRebelMode();
                                    }

                                    XAttribute attExternalAssetsTK = elem.Attribute("ExternalAssetsTK");
                                    if (attExternalAssetsTK != null && !string.IsNullOrEmpty(attExternalAssetsTK.Value))
                                    {
                                        TurnKeyEcoSpaceCreator.ExternalAssetsTK = attExternalAssetsTK.Value;
                                    }
                                    
                                    XAttribute attComponentsRazorPath = elem.Attribute("EXT_ComponentsRazorPath");
                                    if (attComponentsRazorPath != null && !string.IsNullOrEmpty(attComponentsRazorPath.Value))
                                    {
                                        TurnKeyEcoSpaceCreator.EXT_ComponentsRazorPath = attComponentsRazorPath.Value;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // A user name counts only together with a password; a MDrivenServerUSER attribute
            // without MDrivenServerPWD leaves the stored user untouched.
            if (!string.IsNullOrEmpty(pw))
            {
                TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_MDrivenServerPWD = pw;
                if (!string.IsNullOrEmpty(user))
                    TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_MDrivenServerUser =
                        user;
            }

            Common.SetMDrivenServerUrl(mdrivenserverurl);

            AccountControllerBase<Eco.Handles.DefaultEcoSpace, MDriven.ASPNETIdentity.SysUserInModelImplementation>.OptionalAfterLogOutUrl =
                TurnkeySettingFromFile.TurnKeySetting_AfterLogOutUrl;

            CentralLogging("OptionalAfterLogOutUrl set to " + AccountControllerBase<Eco.Handles.DefaultEcoSpace, SysUserInModelImplementation>.OptionalAfterLogOutUrl);
           
            // Deferred because the URL part depends on the service provider (Angular or Blazor),
            // which is only available when a Turnkey controller first runs. The result is
            // turnkeyurl + part + "/" + CurrentUserViewModel + "/$null$". The log line below has
            // no braces, so it is written even when no view model is set.
            TurnkeyController_Base.GlobalStaticInitOnce = (sp) =>
            {
            if (!string.IsNullOrEmpty(TurnkeySettingFromFile.TurnKeySetting_CurrentUserViewModel))
                AccountControllerBase<Eco.Handles.DefaultEcoSpace,MDriven.ASPNETIdentity.SysUserInModelImplementation>.ManageUserUrl = turnkeyurl + Misc.GetAngularOrBlazorUrlPart(sp) + "/" +
                                                  TurnkeySettingFromFile.TurnKeySetting_CurrentUserViewModel +
                                                  "/$null$";
            CentralLogging("ManageUserUrl set to " + AccountControllerBase<Eco.Handles.DefaultEcoSpace, SysUserInModelImplementation>.ManageUserUrl);
            };
        }


        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Resolved here, before any middleware is added, so DoMDrivenServerPointingInit at the
            // end can hand it to MapPathService.
            _HttpContextAccessor = app.ApplicationServices.GetRequiredService<IHttpContextAccessor>();

            // The order of these calls is the order requests pass through them. The exception
            // handler sits ahead of everything later, so errors there are re-executed at
            // "/Error/Error/". Status codes re-execute as "/Error/Error?statusCode=404" for a 404.
            app.UseMiddleware<BlazorFileMiddlewareToChangeDownloadLoc>();
            app.UseRequestLocalization();
       
            app.UseExceptionHandler("/Error/Error/");
            app.UseStatusCodePagesWithReExecute("/Error/Error", "?statusCode={0}");
            // When USEHTTPNOTHTTPS is true, plain HTTP requests are served as they are instead of
            // being redirected to HTTPS.
            if (!USEHTTPNOTHTTPS)
                app.UseHttpsRedirection();

            if (_hostip == "localhost")
            {
                app.UseCors(cors => cors.AllowAnyMethod().AllowAnyHeader().AllowAnyOrigin());
            }

            app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true, DefaultContentType = "text/plain" });
            app.UseStaticFiles();
                    // Session must come before the endpoints because MVC TempData is stored in
                    // session (AddSessionStateTempDataProvider).
                    app.UseSession();

            // Authentication runs before routing; authorization has to sit between UseRouting and
            // UseEndpoints so that it can see the selected endpoint's policies.
            app.UseAuthentication();

            app.UseRouting();

            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                // For example, "GetExpectedImg/logo.png" goes to GetExpectedImgController.Get with
                // filename "logo.png".
                endpoints.MapControllerRoute(
                        "ImagesRoute",
                        "GetExpectedImg/{filename}",
                        new { controller = "GetExpectedImg", action = "Get" }
                    );
                // Because action has a default, a bare "App" reaches Turnkey.AngularApp, while
                // "App/Other" calls Turnkey.Other.
                endpoints.MapControllerRoute(
                        "MDrivenNiceRoute_App",
                        "App/{action}",
                        new { controller = "Turnkey", action = "AngularApp"}
                    );

                // "MVC/Orders/5" calls Turnkey.Display with view "Orders" and id "5"; the id may
                // be left out.
                endpoints.MapControllerRoute(
                    "MDrivenNiceRoute_MVC",
                    "MVC/{view}/{id?}",
                    new { controller = "Turnkey", action = "Display" }
                );
                // "appl", "appl/Orders" and "appl/Orders/5" all go to MD.Index, since both
                // segments are optional.
                endpoints.MapControllerRoute(
                    "MDrivenNiceRoute_BlazorClient2024",
                    "appl/{view?}/{id?}",
                    new { controller = "MD", action = "Index" }
                );
                // Command, action and id come from the URL, so "Rest/Orders/Get/5" calls
                // TurnkeyRest.Get with command "Orders" and id "5".
                endpoints.MapControllerRoute(
                    "MDrivenNiceRoute_Rest",
                    "Rest/{command}/{action}/{id?}",
                    new { controller = "TurnkeyRest" }
                );
                endpoints.MapControllerRoute(
                        name: "default",
                        pattern: "{controller=Turnkey}/{action=Index}/{id?}");

                // Clients connect to the push hub at "/ClientPushHub".
                endpoints.MapHub<TurnkeyWebAppGeneric.Controllers.ClientPushHub>("ClientPushHub");

                // The catch-all pattern has the lowest route precedence, so it only gets URLs no
                // other endpoint matches and sends them to Turnkey.CatchAll404.
                endpoints.MapControllerRoute(
                                       "NotFound",
                                       "{*RawURL}",
                                       new { controller = "Turnkey", action = "CatchAll404" }
                                       );
            });
            // Razor components are mapped only when the application builder is also an endpoint
            // route builder; otherwise this step is skipped.
            if (app is IEndpointRouteBuilder routeBuilder)
            {
                routeBuilder.MapRazorComponents<FendaVex.Client.MDClient>()
                    .AddInteractiveServerRenderMode()
                    .AddInteractiveWebAssemblyRenderMode();
            }

            // Runs last because it needs the accessor resolved at the top of this method.
            DoMDrivenServerPointingInit();

            // Prints the effective server URL and prototype path in magenta, then resets the
            // console colour to white.
            Console.ForegroundColor = ConsoleColor.Magenta;
            if (!string.IsNullOrEmpty(Common.GetMDrivenServerUrl()))
                Console.WriteLine("Started with MDrivenServerUrl: " + Common.GetMDrivenServerUrl());
            if (TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPathInEffect)
                Console.WriteLine("Started with PrototypeWithMDrivenDesignerInPath: " + TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath);
            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Looks for an override client assembly under EXT_FendaVex.Client.Override
        /// and returns the first type implementing IMDrivenBlazorTopLevelComponent; with no such
        /// file or type it returns defaulttype. Directory.GetFiles throws if the folder itself is
        /// absent.
        /// </summary>
        private Type LoadComponentAssemblyAndReturnType(Type defaulttype)
        {
            var overrideFolder = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar +
                     "EXT_FendaVex.Client.Override" + Path.DirectorySeparatorChar;
            var overridedllname = "FendaVex.Client.Override.dll";
            EcoSpaceGenericx.AssemblyHandling.EnsureAssemblyResolveSet();
            // The search descends into subfolders, and only the first match is used, in whatever
            // order the file system returns the files.
            var overrideDllFiles = Directory.GetFiles(overrideFolder, overridedllname, SearchOption.AllDirectories);
           if(overrideDllFiles.Length!=0)
            {
                var dllFile = overrideDllFiles[0];

                if (File.Exists(dllFile))
                {
                    // Loads the assembly.
                    try
                    {
                        var assembly = Assembly.LoadFrom(dllFile);

                        foreach (var type in assembly.GetTypes())
                        {
                            // Matches on the interface name alone, so a type implementing any
                            // interface with that name qualifies, whatever its namespace. The
                            // first such type in GetTypes order is returned.
                            if (type.GetInterface("IMDrivenBlazorTopLevelComponent") != null)
                            {
                                return type;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        throw new Exception("The assembly " + dllFile + " seems to be strange and give this issue when checking types " + e.Message);
                    }
                }
            }

            return defaulttype;
        }
    }
}
