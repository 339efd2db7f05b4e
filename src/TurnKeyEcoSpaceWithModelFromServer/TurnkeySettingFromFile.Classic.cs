/*
 * Loads static turnkey settings from up to three XML files, read in a fixed order so that later
 * files override earlier ones. It also applies posted setting updates: either one base64 site
 * asset, or a saved settings file followed by an optional clean, user CSS and view override files,
 * with each written path checked by IsInsideFolder. A license section runs a background HTTP check
 * when the last successful answer is over an hour old and no started access is counted. The answer
 * is parsed into static validity, expiry, nag and comment fields that the ribbon marker reads. All
 * state is static, so every caller in the process shares these values.
 */
using AppCompleteGenericCommon;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace TurnKeyEcoSpaceWithModelFromServer
{
    public class TurnkeySettingFromFile
    {
        /// <summary>
        /// False until an answer's "isvalid" element says otherwise, so the license counts as
        /// invalid before any check completes.
        /// </summary>
        private static bool _licenseIsValid = false;
        private static DateTime _licenseExpDate;
        /// <summary>
        /// Incremented when a check thread sends its request and decremented only in that request's
        /// catch block; ConsiderCheckLicense starts a check only while this is zero.
        /// </summary>
        private static int _licenseServerAccessStarted = 0;
        /// <summary>
        /// Set only to 0, 1 or 2 from the "nag" element; any other text leaves the previous level
        /// in place.
        /// </summary>
        private static int _naglevel = 0;
        private static string _commentAboutValidity;
        /// <summary>
        /// MinValue means no successful answer yet: the one-hour gate in ConsiderCheckLicense is
        /// open from the start, and the two-day window in GetLicenseInfoForRibbon is closed.
        /// </summary>
        private static DateTime _lastSuccessfullLicenseServerAccess = DateTime.MinValue;
        /// <summary>
        /// Set after a failed request; while true, ActuallyCheckLicense sends a request only on
        /// every 50th call.
        /// </summary>
        private static bool _licenseServerMightBeDown = false;

        public static bool LicenseIsValid { get { return _licenseIsValid; } }
        public static string CommentAboutValidity {  get { return _commentAboutValidity; } }

        //this sets up the defaults
        private static string _TurnKeySetting_ApplicationName = "";

        public static string TurnKeySetting_ApplicationName {
            get { return _TurnKeySetting_ApplicationName; } 
            set 
            {
                _TurnKeySetting_ApplicationName = value;
            } 
        }
        public static bool TurnKeySetting_ApplicationNameAsMenu { get; set; }
        public static string TurnKeySetting_MDrivenServerUser { get; set; }
        public static string TurnKeySetting_MDrivenServerPWD { get; set; }
        
        public static string TurnKeySetting_MicrosoftAuthentication_ClientId { get; set; }
        
        public static string TurnKeySetting_MicrosoftAuthentication_ClientSecret { get; set; }
        public static string TurnKeySetting_FacebookAuthentication_ClientId { get; set; }
        public static string TurnKeySetting_FacebookAuthentication_ClientSecret { get; set; }
        public static string TurnKeySetting_GoogleAuthentication_ClientId { get; set; }
        public static string TurnKeySetting_GoogleAuthentication_ClientSecret { get; set; }
        public static string TurnKeySetting_LicenseToken { get; set; }
        public static int TurnKeySetting_TurnkeyTimeoutMinutes { get; set; }
        public static bool TurnKeySetting_ShowDebugInfo { get; set; }
        
        public static string TurnKeySetting_ShowDebugInfoPassword { get; set; }
        public static int TurnKeySetting_MaxWorkingSetSizeMB { get; set; }
        
        public static string TurnKeySetting_OpenID_TokenEndPoint { get; set; }
        public static string TurnKeySetting_OpenID_ClientId { get; set; }
        public static string TurnKeySetting_OpenID_Authority { get; set; }
        public static string TurnKeySetting_PortalGuid { get; set; }
        /// <summary>
        /// Comma-separated entries from the last settings file read, with empty entries removed; an
        /// empty array when that file lacks the element.
        /// </summary>
        public static string[] TurnKeySetting_CodeDressAssemblies { get; set; }
        public static bool TurnKeySetting_AllowUserToChooseSocialLoginEmail { get; set; }
        public static bool TurnKeySetting_SkipExternalAccountConfirmationScreen { get; set; }
        public static string TurnKeySetting_HeaderBasedAuthenticationTag { get; set; }
        public static string TurnKeySetting_OpenIDConnectRedirectUrl { get; set; }
        public static string TurnKeySetting_OpenIDConnectResponseType { get; set; }
        public static string TurnKeySetting_OpenIDConnectScope { get; set; }
        public static string TurnKeySetting_OpenIDConnectAuthDomainUrl { get; set; }
        public static string TurnKeySetting_OpenIDConnectAppSecret { get; set; }
        
        public static bool TurnKeySetting_HidePasswordLogin { get; set; }
        
        public static bool TurnKeySetting_HideExternalLogin { get; set; }
        
        public static bool TurnKeySetting_HideRegistration { get; set; }
        public static string TurnKeySetting_AfterLogOutUrl { get; set; }
        public static string TurnKeySetting_CurrentUserViewModel { get; set; }
        public static string TurnKeySetting_OrcidAuthentication_ClientId { get; set; }
        public static string TurnKeySetting_OrcidAuthentication_ClientSecret { get; set; }
        public static string TurnKeySetting_OrcidAuthenticationRedirectUrl { get; set; }
        public static bool TurnKeySetting_OrcidSandbox { get; set; }
        public static bool TurnKeySetting_TurnOffOWINButKeepSignalR { get; set; }
        public static string TurnKeySetting_SharedSecret { get; set; }
        public static bool TurnKeySetting_ShowPII { get; set; }
        public static int TurnKeySetting_RemoveTurnkeyAppAfterMinutes { get; set; }
        public static int TurnKeySetting_NumberOfTurnkeyEcoSpacesToKeepWhenFree { get; set; }

        /// <summary>
        /// ReadSettingsFromFile keeps this at 2 or higher.
        /// </summary>
        public static int TurnKeySetting_AttackBreakThreshold { get; set; }


        /// <summary>
        /// Reads the Extra, standard and Override files from one folder in that order, skipping any
        /// that do not exist. Most string and bool settings fall back on their current value, so
        /// for those each element in a later file wins. For example, ApplicationName "A" in Extra,
        /// absent from the standard file and "B" in Override ends as "B". Settings read with fixed
        /// defaults are reset by every file that is found.
        /// </summary>
        public static void InitTurnkeySettings(string settingsfilePath)
        {
            // Set before any file is read, because ReadSettingsFromFile reads this element only
            // while the flag is still true. Any file can turn it off, but no later file can turn
            // it back on.
            TurnKeySetting_ApplicationNameAsMenu = true;

            var extra = settingsfilePath+ Path.DirectorySeparatorChar + "TurnkeySettingsExtra.xml";
            ReadSettingsFromFile(extra);

            var standard = settingsfilePath + Path.DirectorySeparatorChar + "TurnkeySettings.xml";
            ReadSettingsFromFile(standard);

            var overriding = settingsfilePath + Path.DirectorySeparatorChar + "TurnkeySettingsOverride.xml";
            ReadSettingsFromFile(overriding);

        }

        /// <summary>
        /// Does nothing when the file is missing. Malformed XML in XDocument.Load, or non-numeric
        /// text reaching Int32.Parse, throws out of here uncaught, so the remaining files in
        /// InitTurnkeySettings are not read.
        /// </summary>
        private static void ReadSettingsFromFile(string settingsfile)
        {
            if (File.Exists(settingsfile))
            {
                var doc = XDocument.Load(settingsfile);

                // Passing the current value as the fallback means an absent element keeps what an
                // earlier file set.
                TurnKeySetting_ApplicationName = GetSetting(doc, "ApplicationName", TurnKeySetting_ApplicationName);
                if(TurnKeySetting_ApplicationNameAsMenu)
                {
                    // Only the text "false", in any case, turns the flag off; an empty element or
                    // any other text keeps it true.
                    TurnKeySetting_ApplicationNameAsMenu = GetSetting(doc, "ApplicationNameAsMenu", "true").ToLower()=="false"?false:true;

                }
                TurnKeySetting_MDrivenServerUser = GetSetting(doc, "MDrivenServerUser", TurnKeySetting_MDrivenServerUser);
                TurnKeySetting_MDrivenServerPWD = GetSetting(doc, "MDrivenServerPWD", TurnKeySetting_MDrivenServerPWD);
                TurnKeySetting_MicrosoftAuthentication_ClientId = GetSetting(doc, "MicrosoftAuthentication_ClientId", TurnKeySetting_MicrosoftAuthentication_ClientId);
                TurnKeySetting_MicrosoftAuthentication_ClientSecret = GetSetting(doc, "MicrosoftAuthentication_ClientSecret", TurnKeySetting_MicrosoftAuthentication_ClientSecret);
                TurnKeySetting_FacebookAuthentication_ClientId = GetSetting(doc, "FacebookAuthentication_ClientId", TurnKeySetting_FacebookAuthentication_ClientId);
                TurnKeySetting_FacebookAuthentication_ClientSecret = GetSetting(doc, "FacebookAuthentication_ClientSecret", TurnKeySetting_FacebookAuthentication_ClientSecret);
                TurnKeySetting_GoogleAuthentication_ClientId = GetSetting(doc, "GoogleAuthentication_ClientId", TurnKeySetting_GoogleAuthentication_ClientId);
                TurnKeySetting_GoogleAuthentication_ClientSecret = GetSetting(doc, "GoogleAuthentication_ClientSecret", TurnKeySetting_GoogleAuthentication_ClientSecret);
                TurnKeySetting_LicenseToken = GetSetting(doc, "LicenseToken", TurnKeySetting_LicenseToken);
                // The fallback is bool.ToString(), which gives "True" or "False"; lowercased, it
                // matches "true" exactly when the flag was already set. An absent element
                // therefore keeps the previous value.
                TurnKeySetting_ShowDebugInfo = GetSetting(doc, "ShowDebugInfo", TurnKeySetting_ShowDebugInfo.ToString()).ToLower() == "true";
                TurnKeySetting_ShowDebugInfoPassword = GetSetting(doc, "ShowDebugInfoPassword", TurnKeySetting_ShowDebugInfoPassword);
                // The fallback is the fixed "0", not the current value, so a file without this
                // element resets an earlier file's value to 0. An empty element yields "", which
                // Int32.Parse rejects.
                TurnKeySetting_MaxWorkingSetSizeMB= Int32.Parse(GetSetting(doc, "MaxWorkingSetSizeMB", "0"));
                // An absent element sets -1 in the same way, even if an earlier file gave a
                // number.
                TurnKeySetting_TurnkeyTimeoutMinutes = Int32.Parse(GetSetting(doc, "TurnkeyTimeoutMinutes", "-1"));
                TurnKeySetting_OpenID_TokenEndPoint = GetSetting(doc, "OpenID_TokenEndPoint", TurnKeySetting_OpenID_TokenEndPoint);
                TurnKeySetting_OpenID_ClientId = GetSetting(doc, "OpenID_ClientId", TurnKeySetting_OpenID_ClientId);
                TurnKeySetting_OpenID_Authority = GetSetting(doc, "OpenID_Authority", TurnKeySetting_OpenID_Authority);
                TurnKeySetting_PortalGuid = GetSetting(doc, "PortalGuid", TurnKeySetting_PortalGuid);
                TurnKeySetting_HeaderBasedAuthenticationTag = GetSetting(doc, "HeaderBasedAuthenticationTag", TurnKeySetting_HeaderBasedAuthenticationTag);
                TurnKeySetting_OpenIDConnectRedirectUrl = GetSetting(doc, "OpenIDConnectRedirectUrl", TurnKeySetting_OpenIDConnectRedirectUrl);
                TurnKeySetting_OpenIDConnectResponseType = GetSetting(doc, "OpenIDConnectResponseType", TurnKeySetting_OpenIDConnectResponseType);
                TurnKeySetting_OpenIDConnectAuthDomainUrl = GetSetting(doc, "OpenIDConnectAuthDomainUrl", TurnKeySetting_OpenIDConnectAuthDomainUrl);
                TurnKeySetting_OpenIDConnectAppSecret = GetSetting(doc, "OpenIDConnectAppSecret", TurnKeySetting_OpenIDConnectAppSecret);
                TurnKeySetting_OpenIDConnectScope = GetSetting(doc, "OpenIDConnectScope", TurnKeySetting_OpenIDConnectScope);
                // The fallback is "", so every file read sets this value and hands it to
                // GraphAPISupport.SysTokenCryptSecret. The last file found wins even when it lacks
                // the element.
                TurnKeySetting_SharedSecret = GetSetting(doc, "SharedSecret", "");
                MDriven.Net.Http.GraphAPISupport.SysTokenCryptSecret = TurnKeySetting_SharedSecret;
                // Uses a fixed "false" fallback, so a later file without the element turns it off
                // again.
                TurnKeySetting_ShowPII = GetSetting(doc, "ShowPII", "false").ToLower() == "true"; 
                // Both counts default to 10, and an absent element restores that default for each
                // file read.
                TurnKeySetting_RemoveTurnkeyAppAfterMinutes =Int32.Parse(GetSetting(doc, "RemoveTurnkeyAppAfterMinutes", "10"));
                TurnKeySetting_NumberOfTurnkeyEcoSpacesToKeepWhenFree= Int32.Parse(GetSetting(doc, "NumberOfTurnkeyEcoSpacesToKeepWhenFree", "10"));
                TurnKeySetting_AttackBreakThreshold= Int32.Parse(GetSetting(doc, "AttackBreakThreshold", "2"));
                // Values below 2, including 0 and negatives, are logged and replaced by 2. The
                // final value is logged in every case.
                if (TurnKeySetting_AttackBreakThreshold < 2)
                {
                    Common.CentralLogging($"TurnKeySetting_AttackBreakThreshold has a ILLEGAL VALUE (will set to default 2) {TurnKeySetting_AttackBreakThreshold}");
                    TurnKeySetting_AttackBreakThreshold =2;
                }
                Common.CentralLogging($"TurnKeySetting_AttackBreakThreshold set to {TurnKeySetting_AttackBreakThreshold}");
                //internal settings
                TurnKeySetting_HidePasswordLogin = GetSetting(doc, "HidePasswordLogin", TurnKeySetting_HidePasswordLogin.ToString()).ToLower() == "true";
                TurnKeySetting_HideExternalLogin = GetSetting(doc, "HideExternalLogin", TurnKeySetting_HideExternalLogin.ToString()).ToLower() == "true";
                TurnKeySetting_HideRegistration = GetSetting(doc, "HideRegistration", TurnKeySetting_HideRegistration.ToString()).ToLower() == "true";
                // Unlike the == "true" flags, any text other than "false" enables these two: "yes"
                // gives true. A flag that starts false stays false when the element is absent,
                // since "False" lowercases to "false".
                TurnKeySetting_AllowUserToChooseSocialLoginEmail= GetSetting(doc, "AllowUserToChooseSocialLoginEmail", TurnKeySetting_AllowUserToChooseSocialLoginEmail.ToString()).ToLower() != "false";
                TurnKeySetting_SkipExternalAccountConfirmationScreen = GetSetting(doc, "SkipExternalAccountConfirmationScreen", TurnKeySetting_SkipExternalAccountConfirmationScreen.ToString()).ToLower() != "false";
                TurnKeySetting_AfterLogOutUrl = GetSetting(doc, "AfterLogOutUrl", TurnKeySetting_AfterLogOutUrl);
                // These RenderSettings statics also use their current value as the fallback, so
                // they layer across files like the local flags.
                Eco.MVC.RenderSettings.UseAngularJSComponents = GetSetting(doc, "UseAngularJSComponents", Eco.MVC.RenderSettings.UseAngularJSComponents.ToString()).ToLower() == "true";
                Eco.MVC.RenderSettings.AdvancedTables = GetSetting(doc, "AdvancedTables", Eco.MVC.RenderSettings.AdvancedTables.ToString()).ToLower() == "true";

                // GetSetting never returns null here, so the result is always a list. An absent or
                // empty element gives a one-element list holding "". Entries are not trimmed: "a,
                // b" gives "a" and " b".
                Eco.MVC.RenderSettings.TableColumnsExcludeNames = GetSetting(doc, "TableColumnsExcludeNames", "")?.Split(',')?.ToList();

                TurnKeySetting_CurrentUserViewModel = GetSetting(doc, "CurrentUserViewModel", TurnKeySetting_CurrentUserViewModel);
                
                TurnKeySetting_OrcidAuthentication_ClientId= GetSetting(doc, "OrcidAuthentication_ClientId", TurnKeySetting_OrcidAuthentication_ClientId);
                TurnKeySetting_OrcidAuthentication_ClientSecret = GetSetting(doc, "OrcidAuthentication_ClientSecret", TurnKeySetting_OrcidAuthentication_ClientSecret);
                
                TurnKeySetting_OrcidAuthenticationRedirectUrl= GetSetting(doc, "OrcidAuthenticationRedirectUrl", TurnKeySetting_OrcidAuthenticationRedirectUrl);
                TurnKeySetting_OrcidSandbox= GetSetting(doc, "OrcidSandbox", TurnKeySetting_OrcidSandbox.ToString()).ToLower() == "true";
                TurnKeySetting_TurnOffOWINButKeepSignalR= GetSetting(doc, "TurnOffOWINButKeepSignalR", TurnKeySetting_TurnOffOWINButKeepSignalR.ToString()).ToLower() == "true";
                // RemoveEmptyEntries turns "" into an empty array, and "a,,b" into two entries.
                // Spaces around the entries are kept.
                TurnKeySetting_CodeDressAssemblies= GetSetting(doc, "CodeDressAssemblies", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            }
        }

        /// <summary>
        /// Looks only at direct children of the root whose name matches exactly, including case,
        /// and takes the first if there are several. A present but empty element returns "" rather
        /// than the fallback, and any surrounding whitespace is trimmed.
        /// </summary>
        private static string GetSetting(XDocument doc, string p, string returnthisifnotfound)
        {
            if (doc != null && doc.Root!=null)
            {
                var down = doc.Root.Element(p);
                if (down != null && down.Value!=null)
                    return down.Value.Trim();
            }
            return returnthisifnotfound;
        }


        //should store info in a file like TurnkeySettings.xml
        //<root>
        //  <ApplicationName>TestNr</ApplicationName>
        //  <ApplicationNameAsMenu>false</ApplicationNameAsMenu>
        //  <MDrivenServerUser>z9zz9z9z</MDrivenServerUser>
        //  <MDrivenServerPWD>z9zz9z9z</MDrivenServerPWD>
        //  <MicrosoftAuthentication_ClientId>z9zz9z9z</MicrosoftAuthentication_ClientId>
        //  <MicrosoftAuthentication_ClientSecret>z9zz9z9z</MicrosoftAuthentication_ClientSecret>
        //  <FacebookAuthentication_ClientId>z9zz9z9z</FacebookAuthentication_ClientId>
        //  <FacebookAuthentication_ClientSecret>z9zz9z9z</FacebookAuthentication_ClientSecret>
        //  <GoogleAuthentication_ClientId>z9zz9z9z</GoogleAuthentication_ClientId>
        //  <GoogleAuthentication_ClientSecret>z9zz9z9z</GoogleAuthentication_ClientSecret>
        //  <LicenseToken>z9zz9z9z</LicenseToken>
        //  <TurnkeyTimeoutMinutes>30</TurnkeyTimeoutMinutes>
        //  <ShowDebugInfo>false</ShowDebugInfo>
        //  <ShowDebugInfoPassword></ShowDebugInfoPassword>
        //  <MaxWorkingSetSizeMB>100</MaxWorkingSetSizeMB><!--0 if not in use-->      
        //  <OpenID_TokenEndPoint>z9zz9z9z</OpenID_TokenEndPoint>
        //  <OpenID_ClientId>z9zz9z9z</OpenID_ClientId>
        //  <OpenID_Authority>z9zz9z9z</OpenID_Authority>
        //  <PortalGuid>z9zz9z9z</PortalGuid>
        //  <CodeDressAssemblies>FullDressingNameSpace.ClassName,My3rdPartyAssembly.dll</CodeDressAssemblies>
        //  <AllowUserToChooseSocialLoginEmail>true</AllowUserToChooseSocialLoginEmail>
        //  <SkipExternalAccountConfirmationScreen>true</SkipExternalAccountConfirmationScreen>
        //  <HeaderBasedAuthenticationTag>x-ms-client-principal-name</HeaderBasedAuthenticationTag>
        //  <OpenIDConnectRedirectUrl>z9zz9z9z</OpenIDConnectRedirectUrl>
        //  <OpenIDConnectResponseType>code</OpenIDConnectResponseType>
        //  <OpenIDConnectScope>openid email profile</OpenIDConnectScope>
        //  <OpenIDConnectAuthDomainUrl>https://login.microsoftonline.com</OpenIDConnectAuthDomainUrl>
        //  <OpenIDConnectAppSecret>z9zz9z9z</OpenIDConnectAppSecret>
        //  <SharedSecret>z9zz9z9z</SharedSecret>
        //  <ShowPII>True</ShowPII>
        //  <RemoveTurnkeyAppAfterMinutes>10</RemoveTurnkeyAppAfterMinutes>
        //  <NumberOfTurnkeyEcoSpacesToKeepWhenFree>10</NumberOfTurnkeyEcoSpacesToKeepWhenFree>
        //  <AttackBreakThreshold>2</AttackBreakThreshold>
        //  <HidePasswordLogin>false</HidePasswordLogin>
        //  <HideExternalLogin>false</HideExternalLogin>
        //  <HideRegistration>false</HideRegistration>
        //  <AfterLogOutUrl>default</AfterLogOutUrl>
        //  <CurrentUserViewModel>default</CurrentUserViewModel>
        //  <OrcidAuthentication_ClientId>z9zz9z9z</OrcidAuthentication_ClientId>
        //  <OrcidAuthentication_ClientSecret>z9zz9z9z</OrcidAuthentication_ClientSecret>
        //  <OrcidAuthenticationRedirectUrl>z9zz9z9z</OrcidAuthenticationRedirectUrl>
        //  <OrcidSandbox>false</OrcidSandbox>
        //  <TurnOffOWINButKeepSignalR>false</TurnOffOWINButKeepSignalR>
        //</root>
        public static string UpdateTurnkeySettings(string appdatapath, string pathforcss, string pathforSiteAssets, string pathviewoverrides, string settingsxml)
        {
            // The returned text is a log of the steps done, with " and it worked" or the exception
            // message appended. Exceptions are caught here and reported in that text, never thrown
            // to the caller.
            string result = "";
            string debuginfo = "";

            try
            {
                // Malformed XML throws here and goes to the catch, so nothing is written.
                var doc = XDocument.Parse(settingsxml);
                if (doc.Root != null)
                {

                    // The root attributes choose the mode. siteAsset wins when both are set, and
                    // each matches only the exact lowercase "true". With neither, nothing is
                    // written, but the result still ends with " and it worked".
                    var siteAssetsAttr = doc.Root.Attribute("siteAsset");
                    var settingsfileAttr = doc.Root.Attribute("settingsfile");
                    if (siteAssetsAttr != null && siteAssetsAttr.Value == "true")
                    {
                        result = OldStyleAssets(pathforSiteAssets, doc);
                    }
                    else if (settingsfileAttr != null && settingsfileAttr.Value == "true")
                    {
                        // The whole posted document is saved, including its Css, ViewOverrides and
                        // TurnkeyClean elements. When InitTurnkeySettings later reads this folder,
                        // it takes the settings from this file.
                        string actualfile = $"{appdatapath}{Path.DirectorySeparatorChar}TurnkeySettings.xml";
                        result += "Trying to save to here " + actualfile;
                        doc.Save(actualfile);

                        var tkcleanel = doc.Root.Element("TurnkeyClean");
                        // Only the text "true", after trimming and in any case, triggers the
                        // clean. It runs before the CSS and overrides are written, so it keeps
                        // the tkusercss.css saved below.
                        if (tkcleanel != null && !string.IsNullOrEmpty(tkcleanel.Value) && tkcleanel.Value.Trim().ToLower() == "true")
                        {
                            result += CleanTurnkeySiteFromAllExtras(appdatapath);
                        }
                        else 
                            result += "NOT CleanAllExtras\r\n";

                        // CSS is written before the view overrides. An exception in either step
                        // skips everything after it, and the log so far is kept in the message.
                        result += OldStyleCss(pathforcss, doc);

                        result += OldStyleViewOverrides(pathviewoverrides, doc);
                    }
                }
                result += " and it worked";
            }
            catch (Exception ex)
            {
                result = result + " and it did not work " + ex.Message + " debuginfo:"+debuginfo;
            }

            return result;

        }

        /// <summary>
        /// Every path is built from the parent of appdatapath through "..". Three CSS files are
        /// removed, and six folders are emptied while the folders themselves stay. Folder failures
        /// come back as text, but a failing file delete in DeleteIfExist throws to the caller.
        /// </summary>
        public static string CleanTurnkeySiteFromAllExtras(string appdatapath)
        {
            var ret = "";
            ret += "Trying to CleanAllExtras\r\n";

            ret= ret+ DeleteIfExist(appdatapath + Path.DirectorySeparatorChar + ".." +Path.DirectorySeparatorChar + "content" + Path.DirectorySeparatorChar + "tkusercss.css");
            ret= ret+ DeleteIfExist(appdatapath + Path.DirectorySeparatorChar + ".." +Path.DirectorySeparatorChar + "content" + Path.DirectorySeparatorChar + "tkusercss.min.css");
            ret= ret+ DeleteIfExist(appdatapath + Path.DirectorySeparatorChar + ".." +Path.DirectorySeparatorChar + "content" + Path.DirectorySeparatorChar + "scss" + Path.DirectorySeparatorChar + "app.css");

            ret= ret+ DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar + ".." +Path.DirectorySeparatorChar + "EXT_Components");
            ret= ret+ DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar + ".." +Path.DirectorySeparatorChar + "EXT_LateBoundAssembly");
            ret= ret+ DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar + ".." +Path.DirectorySeparatorChar + "EXT_Scripts");
            ret= ret+ DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar + ".." +Path.DirectorySeparatorChar + "SiteAssets");
            ret= ret+ DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar + ".." +Path.DirectorySeparatorChar + "Views" + Path.DirectorySeparatorChar + "EXT_OverridePages");
            ret= ret+ DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar + ".." +Path.DirectorySeparatorChar + "ModelCodeAssemblies");
            return ret;
        }

        /// <summary>
        /// Removes top-level files first, then each subfolder recursively. A missing folder returns
        /// "". The first failure ends the loop and returns its message, leaving any later items in
        /// place.
        /// </summary>
        private static string DeleteEverythingInDir(string v)
        {
            try
            {
                if (!System.IO.Directory.Exists(v))
                    return "";

                foreach (var file in System.IO.Directory.EnumerateFiles(v))
                {
                    File.Delete(file);
                }
                foreach (var dir in System.IO.Directory.EnumerateDirectories(v))
                {
                    Directory.Delete(dir, true);
                }
            }
            catch (System.Exception ex)
            {
                return "Issue with delete " + ex.Message + "\r\n";
            }

            return "";
        }

        /// <summary>
        /// Acts only when a SiteAsset element has both name and extension attributes. The Base64
        /// text is decoded before the path check, so invalid Base64 throws a FormatException to the
        /// caller. For example, name "logo" and extension "png" target pathforSiteAssets plus
        /// "logo.png".
        /// </summary>
        private static string OldStyleAssets(string pathforSiteAssets, XDocument doc)
        {
            string result = "";

            var siteAssetElem = doc.Root.Element("SiteAsset");
            if (siteAssetElem != null)
            {
                string assetName = "";
                string extension = "";
                if (siteAssetElem.Attribute("name") != null && siteAssetElem.Attribute("extension") != null)
                { 
                    assetName = siteAssetElem.Attribute("name").Value; 
                    extension = siteAssetElem.Attribute("extension").Value;
                }
                if (!string.IsNullOrEmpty(assetName) && !string.IsNullOrEmpty(extension))
                {
                    var bytes = Convert.FromBase64String(siteAssetElem.Value);
                    string assetFile = pathforSiteAssets + Path.DirectorySeparatorChar + assetName + "." + extension;
                    // A name such as "../x" resolves outside the asset folder and is only reported
                    // as skipped, with nothing written or deleted.
                    if (!IsInsideFolder(pathforSiteAssets, assetFile))
                    {
                        result = result + " skipped asset " + assetName + "." + extension + "\r\n";
                    }
                    else if (bytes != null && bytes.Length > 0)
                    {
                        File.WriteAllBytes(assetFile, bytes);
                        result = result + " wrote asset " + assetName + "." + extension + "\r\n";
                    }
                    else
                    {
                        // Empty content removes an existing asset, so an empty upload clears an
                        // earlier one.
                        if (File.Exists(assetFile))
                        {
                            File.Delete(assetFile);
                            result = result + " Deleted asset override " + assetName + "." + extension + "\r\n";
                        }
                    }

                }
            }

            return result;
        }

        /// <summary>
        /// Handles each child of ViewOverrides. A child missing name, extension, or any of the
        /// content, pageScript and pageStyle elements is ignored without a log line. The mode is
        /// chosen by injectContentInStandard, in any case: "true" writes the three side files and
        /// removes the full page, and otherwise the full page is written and the side files
        /// removed. Either way, only one mode's files remain for each page.
        /// </summary>
        private static string OldStyleViewOverrides(string pathviewoverrides, XDocument doc)
        {
            string result = "";

            var viewOverridesElem = doc.Root.Element("ViewOverrides");
            if (viewOverridesElem != null && viewOverridesElem.Elements()!=null )
            {
                foreach (var viewOverrideElem in viewOverridesElem.Elements())
                {
                    string pagename = "";
                    string extension = "";
                    bool injectStandard = false;
                    if (viewOverrideElem.Attribute("name") != null && viewOverrideElem.Attribute("extension") != null)
                    {
                        pagename = viewOverrideElem.Attribute("name").Value;
                        extension = viewOverrideElem.Attribute("extension").Value;
                        if (viewOverrideElem.Attribute("injectContentInStandard") != null)
                        {
                            injectStandard = viewOverrideElem.Attribute("injectContentInStandard").Value.ToLower() == "true";
                        }

                    }

                    var contentElem = viewOverrideElem.Element("content");
                    var pageScriptElem = viewOverrideElem.Element("pageScript");
                    var pageStyleElem = viewOverrideElem.Element("pageStyle");
                    if (!string.IsNullOrEmpty(pagename) && !string.IsNullOrEmpty(extension)
                        && contentElem != null && pageScriptElem != null && pageStyleElem != null)
                    {
                        var contentB64 = contentElem.Value;
                        var pageScriptB64 = pageScriptElem.Value;
                        var pageStyleB64 = pageStyleElem.Value;

                        // An empty element decodes to "", which later deletes the matching file
                        // instead of writing it.
                        var content = Encoding.UTF8.GetString(Convert.FromBase64String(contentB64 ?? ""));
                        var pageScript = Encoding.UTF8.GetString(Convert.FromBase64String(pageScriptB64 ?? ""));
                        var pageStyle = Encoding.UTF8.GetString(Convert.FromBase64String(pageStyleB64 ?? ""));

                        string pagefile = pathviewoverrides + Path.DirectorySeparatorChar + pagename + "." + extension;
                        // The side files take their suffixes from the ViewOverrideConstants
                        // postfixes rather than the posted extension.
                        string pagefileContentInStandard = pathviewoverrides + Path.DirectorySeparatorChar + pagename + TurnkeyInterfaces.ViewOverrideConstants.ViewOverride_FilePostfix_ContentInStandard;
                        string pagefileScript = pathviewoverrides + Path.DirectorySeparatorChar + pagename + TurnkeyInterfaces.ViewOverrideConstants.ViewOverride_FilePostfix_Script;
                        string pagefileStyle = pathviewoverrides + Path.DirectorySeparatorChar + pagename + TurnkeyInterfaces.ViewOverrideConstants.ViewOverride_FilePostfix_Css;

                        // If any one of the four paths resolves outside the folder, the whole page
                        // is skipped and none of its files change.
                        if (!IsInsideFolder(pathviewoverrides, pagefile)
                            || !IsInsideFolder(pathviewoverrides, pagefileContentInStandard)
                            || !IsInsideFolder(pathviewoverrides, pagefileScript)
                            || !IsInsideFolder(pathviewoverrides, pagefileStyle))
                        {
                            result = result + " skipped " + pagename + "\r\n";
                        }
                        else if (injectStandard)
                        {
                            result = result + DeleteIfExist(pagefile);

                            result = result + WriteIfHasContentElseDelete(pagefileContentInStandard, content);
                            result = result + WriteIfHasContentElseDelete(pagefileScript, pageScript);
                            result = result + WriteIfHasContentElseDelete(pagefileStyle, pageStyle);
                        }
                        else
                        {
                            result = result + WriteIfHasContentElseDelete(pagefile, content);

                            result = result + DeleteIfExist(pagefileContentInStandard);
                            result = result + DeleteIfExist(pagefileScript);
                            result = result + DeleteIfExist(pagefileStyle);
                        }
                    }
                }

            }

            return result;
        }

        /// <summary>
        /// Any Css element, even an empty one, overwrites tkusercss.css; empty text leaves an empty
        /// file rather than deleting it. Invalid Base64 throws to the caller.
        /// </summary>
        private static string OldStyleCss(string pathforcss, XDocument doc)
        {
            string result = "";

            var cssElem = doc.Root.Element("Css");
            if (cssElem != null)
            {
                var css = Encoding.UTF8.GetString(Convert.FromBase64String(cssElem.Value ?? ""));
                //write string
                File.WriteAllText(pathforcss + Path.DirectorySeparatorChar + "tkusercss.css", css);
                result = result + " wrote tkusercss.css\r\n";
            }

            return result;
        }
        /// <summary>
        /// Both paths go through GetFullPath, which resolves ".." segments. The base always ends
        /// with a separator, so "/a/bc" is not counted as inside "/a/b". The file path must be
        /// longer than the base, so the folder itself fails. Case is ignored. For example, folder
        /// "C:\s\assets" and file "C:\s\assets\..\web.config" resolve to "C:\s\web.config", which
        /// gives false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            var baseFull = Path.GetFullPath((folder ?? "") + Path.DirectorySeparatorChar);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseFull += Path.DirectorySeparatorChar;
            var fileFull = Path.GetFullPath(file);
            return fileFull.Length > baseFull.Length && fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null or empty content deletes the file if present; otherwise the file is replaced.
        /// Either way, a log line comes back.
        /// </summary>
        private static string WriteIfHasContentElseDelete(string filename,string contentDecoded)
        {
            if (!string.IsNullOrEmpty(contentDecoded))
            {
                File.WriteAllText(filename, contentDecoded);
                return " wrote "+Path.GetFileName(filename)+"\r\n";
            }
            else
            {
                return DeleteIfExist(filename);
            }
        }

        /// <summary>
        /// Returns "" when there is no file. An exception from File.Delete is not caught here.
        /// </summary>
        private static string DeleteIfExist(string filenameTotalReplace)
        {
            if (File.Exists(filenameTotalReplace))
            {
                File.Delete(filenameTotalReplace);
                return " Deleted "+Path.GetFileName(filenameTotalReplace) + "\r\n";
            }
            return "";
        }

        /// <summary>
        /// Only the last write time changes to now, and the content stays as it was. A host that
        /// watches this file for changes, as ASP.NET does with web.config, reloads the application.
        /// A missing file and any exception are reported in the returned text.
        /// </summary>
        public static string RestartByThoucingWebConfig(string fullpathToWebConfig)
        {
            string result = "Trying touch this " + fullpathToWebConfig;

            try
            {
                if (File.Exists(fullpathToWebConfig))
                {
                    File.SetLastWriteTimeUtc(fullpathToWebConfig, DateTime.UtcNow);
                    result = result + " and it worked";
                }
                else
                    result = result + " but file not found";
            }
            catch (Exception ex)
            {
                result = result + " failed " + ex.Message;
            }

            return result;
        }

        #region license

        /// <summary>
        /// Counts every call to ActuallyCheckLicense, including calls that return early; this
        /// drives the every-50th retry.
        /// </summary>
        private static int _licenseChecks = 0;
        /// <summary>
        /// A check starts only when the last successful answer is over an hour old and no started
        /// access is counted. For example, with a success at 10:00, a call at 10:30 does nothing
        /// and one at 11:01 may proceed. The MinValue start lets the first call through.
        /// </summary>
        public static void ConsiderCheckLicense(string siteinfo)
        {
            if (_lastSuccessfullLicenseServerAccess.AddHours(1) < DateTime.Now && _licenseServerAccessStarted == 0)
            {
                ActuallyCheckLicense(siteinfo);
            }
        }

        private static void ActuallyCheckLicense(string siteinfo)
        {
            _licenseChecks++;
            // Once the server is marked down, only calls where the counter is a multiple of 50
            // (50, 100, …) continue; the rest return without a request.
            if (_licenseServerMightBeDown)
            {
                if (_licenseChecks % 50 != 0)
                    return;
            }
            // The request runs on its own thread, which is not joined, so the caller never waits.
            // Results reach the static fields whenever the answer arrives.
            var t = new Thread(() =>
            {
                var webclient = new WebClient();
                string productname = "MDTK";
                //licenses earlier than 1 january 2023 do not have the MDTK prefix.
                string licenseToken = TurnKeySetting_LicenseToken;
                // The configured token is used only when it carries the product prefix; otherwise
                // siteinfo is sent as the license identity.
                if (TurnKeySetting_LicenseToken == null ||
                    !TurnKeySetting_LicenseToken.StartsWith(productname))
                {
                    licenseToken = siteinfo;
                }

                string InstallationIdentity = siteinfo;
                // siteinfo serves as both installation and user identity unless a PortalGuid is
                // set, which then replaces the user identity.
                string UserIdentity = siteinfo;
                if (!string.IsNullOrEmpty(
                    TurnKeySetting_PortalGuid))
                    UserIdentity = TurnKeySetting_PortalGuid; //send the PortalGuid as UserIdentity

                var version = "7.2.0.16741";

                try
                {
                    _licenseServerAccessStarted++;
                    var checklicense =
                        $"https://licenses.example/api/CheckLicense?xml=<root><LicenseIdentity>{licenseToken}</LicenseIdentity><InstallationIdentity>{InstallationIdentity}</InstallationIdentity><UserIdentity>{UserIdentity}</UserIdentity><Product>{productname}</Product><version>{version}</version></root>";

                    // The blocking download runs on the background thread. Network and HTTP errors
                    // land in the catch below.
                    var checklicenseanswer = webclient.DownloadString(new Uri(checklicense));
                    HandleAnswerFromCheckLicense(checklicenseanswer);
                }
                catch 
                {
                    // The decrement lets ConsiderCheckLicense start a later attempt, which the
                    // every-50th gate then throttles.
                    _licenseServerAccessStarted--;
                    _licenseServerMightBeDown = true;
                }
            });

            t.Start();
        }

        /// <summary>
        /// Strips one pair of surrounding quotes when the answer is longer than two characters, so
        /// "\"&lt;root&gt;…&lt;/root&gt;\"" becomes &lt;root&gt;…&lt;/root&gt;. Elements missing
        /// from the answer keep their earlier values. Any parse error is swallowed, leaving every
        /// field and the success time unchanged.
        /// </summary>
        private static void HandleAnswerFromCheckLicense(string answer)
        {
            try
            {
                var xdoc = answer;
                if (xdoc.Length > 2 && xdoc[0] == '"' && xdoc[xdoc.Length - 1] == '"')
                    xdoc = xdoc.Substring(1, xdoc.Length - 2);
                var doc = XDocument.Parse(xdoc);
                if (doc.Root != null)
                {
                    var e = doc.Root.Element("isvalid");
                    if (e != null)
                        _licenseIsValid = e.Value == "True";
                    e = doc.Root.Element("expdate");
                    if (e != null && e.Value!=null )
                        _licenseExpDate = DateTime.Parse(e.Value);
                    e = doc.Root.Element("nag");
                    if (e != null )
                    {
                        if(e.Value=="2") _naglevel = 2;
                        if(e.Value=="1") _naglevel = 1;
                        if(e.Value=="0") _naglevel = 0;
                    }

                    e = doc.Root.Element("comment");
                    if (e != null)
                    {
                        _commentAboutValidity = e.Value;
                    }

                }

                // The timestamp is set only after the answer parsed without an exception, which
                // reopens the one-hour wait in ConsiderCheckLicense.
                _lastSuccessfullLicenseServerAccess= DateTime.Now;

            }
            catch
            {
            }
         }

        /// <summary>
        /// Returns the marker only when the license is invalid and a successful answer came in
        /// within the last two days. Before any answer, the MinValue timestamp makes this return ""
        /// even though validity is false.
        /// </summary>
        public static object GetLicenseInfoForRibbon()
        {
            if (!LicenseIsValid && _lastSuccessfullLicenseServerAccess > DateTime.Now.AddDays(-2))
                return "LIC.ISSUE"; //info on user's own page
            else
                return "";
        }

        #endregion
    }
}
