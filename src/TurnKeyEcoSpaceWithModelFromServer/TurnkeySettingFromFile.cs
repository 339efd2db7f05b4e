/*
 * Loads and holds the turnkey site's settings, writes uploaded site files, and keeps a license
 * status refreshed in the background. InitTurnkeySettings reads up to three XML files in a fixed
 * order into static properties, where most values fall back to what an earlier file set.
 * UpdateTurnkeySettings takes one uploaded XML document and either writes one site asset or saves
 * it as the main settings file, then optionally empties extra folders and writes CSS and view
 * overrides, each target checked by IsPathInsideFolder. ConsiderCheckLicense starts a background
 * request whose reply fills the static license fields read by LicenseIsValid, CommentAboutValidity
 * and GetLicenseInfoForRibbon.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using AppCompleteGenericCommon;
using Eco.MVC;
using MDriven.Net.Http;
using Microsoft.AspNetCore.Html;

namespace TurnKeyEcoSpaceWithModelFromServer
{
    public class TurnkeySettingFromFile
    {

        /// <summary>
        /// Set only from the "isvalid" element of a license reply; false until the first reply that
        /// has one.
        /// </summary>
        private static bool _licenseIsValid;
        public static bool LicenseIsValid => _licenseIsValid;

        #region License

        /// <summary>
        /// Filled from the reply's "expdate" element.
        /// </summary>
        private static DateTime
            _licenseExpDate;

        /// <summary>
        /// Raised when a license request starts; ConsiderCheckLicense only starts a request while
        /// it is zero.
        /// </summary>
        private static int
            _licenseServerAccessStarted;

        /// <summary>
        /// Takes 0, 1 or 2 from the reply's "nag" element; any other value leaves it as it was.
        /// </summary>
        private static int _naglevel;
        private static string _commentAboutValidity;
        private static DateTime _lastSuccessfullLicenseServerAccess;
        /// <summary>
        /// Set when a license request throws; from then on ActuallyCheckLicense proceeds only on
        /// every 50th call.
        /// </summary>
        private static bool _licenseServerMightBeDown;

        public static string CommentAboutValidity => _commentAboutValidity;

        #endregion


        #region Settings

        /// <summary>
        /// Empty until a settings file supplies ApplicationName; the current value then serves as
        /// the fallback for later files.
        /// </summary>
        private static string
            _TurnKeySetting_ApplicationName =
                ""; // default is string.empty

        public static string TurnKeySetting_ApplicationName
        {
            get { return _TurnKeySetting_ApplicationName; }
            set { _TurnKeySetting_ApplicationName = value; }
        }

        public static bool TurnKeySetting_ApplicationNameAsMenu { get; set; } // default is true

        public static string TurnKeySetting_MDrivenServerUser { get; set; }

        public static string TurnKeySetting_MDrivenServerPWD { get; set; }

        public static string TurnKeySetting_MicrosoftAuthentication_ClientId { get; set; }

        public static string TurnKeySetting_MicrosoftAuthentication_ClientSecret { get; set; }

        public static string TurnKeySetting_FacebookAuthentication_ClientId { get; set; }

        public static string TurnKeySetting_FacebookAuthentication_ClientSecret { get; set; }

        public static string TurnKeySetting_GoogleAuthentication_ClientId { get; set; }

        public static string TurnKeySetting_GoogleAuthentication_ClientSecret { get; set; }

        public static string TurnKeySetting_LicenseToken { get; set; }

        /// <summary>
        /// Numeric settings are filled with int.Parse from a literal default, so a later file
        /// without the element resets the value (-1 here) instead of keeping an earlier file's
        /// value.
        /// </summary>
        public static int TurnKeySetting_TurnkeyTimeoutMinutes { get; set; }

        public static bool TurnKeySetting_ShowDebugInfo { get; set; }

        public static string TurnKeySetting_ShowDebugInfoPassword { get; set; }

        public static int TurnKeySetting_MaxWorkingSetSizeMB { get; set; }

        public static string TurnKeySetting_OpenID_TokenEndPoint { get; set; }

        public static string TurnKeySetting_OpenID_ClientId { get; set; }

        public static string TurnKeySetting_OpenID_Authority { get; set; }

        public static string TurnKeySetting_PortalGuid { get; set; }

        /// <summary>
        /// Comma-separated in the file; empty entries are dropped but entries are not trimmed, so
        /// "A, B" gives "A" and " B".
        /// </summary>
        public static string[] TurnKeySetting_CodeDressAssemblies { get; set; }

        public static bool TurnKeySetting_AllowUserToChooseSocialLoginEmail { get; set; }

        public static bool TurnKeySetting_SkipExternalAccountConfirmationScreen { get; set; }
        
        /// <summary>
        /// Returns its argument unchanged.
        /// </summary>
        public static string GetTheApplicationVirtualPath(string defaultsetting)
        {
            return defaultsetting;
        }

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
        /// Never below 2 once a file is read: smaller values are logged and replaced by 2.
        /// </summary>
        public static int TurnKeySetting_AttackBreakThreshold { get; set; }

        #endregion Settings


        /// <summary>
        /// Files are read from settingsfilePath in the order TurnkeySettingsExtra.xml,
        /// TurnkeySettings.xml, TurnkeySettingsOverride.xml, and a missing file is skipped. Because
        /// most settings use their current value as fallback, a later file overrides only the
        /// elements it contains: ApplicationName "A" in Extra and "B" in Override ends as "B", and
        /// stays "A" if Override lacks the element.
        /// </summary>
        public static void InitTurnkeySettings(string settingsfilePath)
        {
            // Reset before reading so any one file can turn the menu off; once a file sets
            // "false", later files cannot turn it back on.
            TurnKeySetting_ApplicationNameAsMenu = true; // default is true  
            string fullfilenameExtrasSettings = settingsfilePath + Path.DirectorySeparatorChar.ToString() +
                                                "TurnkeySettingsExtra.xml";
            ReadSettingsFromFile(fullfilenameExtrasSettings);
            string fullfilenameSettings = settingsfilePath + Path.DirectorySeparatorChar.ToString() +
                                          "TurnkeySettings.xml";
            ReadSettingsFromFile(fullfilenameSettings);
            string fullfilenameOverrideSettings = settingsfilePath + Path.DirectorySeparatorChar.ToString() +
                                                  "TurnkeySettingsOverride.xml";
            ReadSettingsFromFile(fullfilenameOverrideSettings);
        }

        private static void ReadSettingsFromFile(string settingsfile)
        {
            // Runs on every call, before the existence check, so each InitTurnkeySettings calls it
            // three times even when no file exists.
            ImageInReports.Init();

            if (File.Exists(settingsfile))
            {
                // A malformed file throws here and nothing in this class catches it, so the files
                // after it in InitTurnkeySettings are not read.
                XDocument settings = XDocument.Load(settingsfile);
                TurnKeySetting_ApplicationName = GetSetting(settings, "ApplicationName", TurnKeySetting_ApplicationName);

                if (TurnKeySetting_ApplicationNameAsMenu)
                {
                    // if set true before no need to look further - can only turn of with true
                    TurnKeySetting_ApplicationNameAsMenu =
                        GetSetting(settings, "ApplicationNameAsMenu", "true").ToLower() == "false" ? false : true;
                }

                TurnKeySetting_MDrivenServerUser =
                    GetSetting(settings, "MDrivenServerUser", TurnKeySetting_MDrivenServerUser);

                TurnKeySetting_MDrivenServerPWD =
                    GetSetting(settings, "MDrivenServerPWD", TurnKeySetting_MDrivenServerPWD);
                TurnKeySetting_MicrosoftAuthentication_ClientId = GetSetting(settings,
                    "MicrosoftAuthentication_ClientId", TurnKeySetting_MicrosoftAuthentication_ClientId);
                TurnKeySetting_MicrosoftAuthentication_ClientSecret = GetSetting(settings,
                    "MicrosoftAuthentication_ClientSecret", TurnKeySetting_MicrosoftAuthentication_ClientSecret);
                TurnKeySetting_FacebookAuthentication_ClientId = GetSetting(settings, "FacebookAuthentication_ClientId",
                    TurnKeySetting_FacebookAuthentication_ClientId);

                TurnKeySetting_FacebookAuthentication_ClientSecret = GetSetting(settings,
                    "FacebookAuthentication_ClientSecret", TurnKeySetting_FacebookAuthentication_ClientSecret);

                TurnKeySetting_GoogleAuthentication_ClientId = GetSetting(settings, "GoogleAuthentication_ClientId",
                    TurnKeySetting_GoogleAuthentication_ClientId);

                TurnKeySetting_GoogleAuthentication_ClientSecret = GetSetting(settings,
                    "GoogleAuthentication_ClientSecret", TurnKeySetting_GoogleAuthentication_ClientSecret);

                TurnKeySetting_LicenseToken = GetSetting(settings, "LicenseToken", TurnKeySetting_LicenseToken);

                TurnKeySetting_ShowDebugInfo =
                    GetSetting(settings, "ShowDebugInfo", TurnKeySetting_ShowDebugInfo.ToString()).ToLower() ==
                    "true";

                TurnKeySetting_ShowDebugInfoPassword = GetSetting(settings, "ShowDebugInfoPassword",
                    TurnKeySetting_ShowDebugInfoPassword);

                // int.Parse throws on non-numeric text and also on an empty element, since
                // GetSetting returns "" rather than the default for an element that exists but is
                // empty.
                TurnKeySetting_MaxWorkingSetSizeMB =
                    int.Parse(GetSetting(settings, "MaxWorkingSetSizeMB", "0"));

                TurnKeySetting_TurnkeyTimeoutMinutes =
                    int.Parse(GetSetting(settings, "TurnkeyTimeoutMinutes", "-1"));

                TurnKeySetting_OpenID_TokenEndPoint = GetSetting(settings, "OpenID_TokenEndPoint",
                    TurnKeySetting_OpenID_TokenEndPoint);

                TurnKeySetting_OpenID_ClientId =
                    GetSetting(settings, "OpenID_ClientId", TurnKeySetting_OpenID_ClientId);

                TurnKeySetting_OpenID_Authority =
                    GetSetting(settings, "OpenID_Authority", TurnKeySetting_OpenID_Authority);

                TurnKeySetting_PortalGuid = GetSetting(settings, "PortalGuid", TurnKeySetting_PortalGuid);

                TurnKeySetting_HeaderBasedAuthenticationTag = GetSetting(settings, "HeaderBasedAuthenticationTag",
                    TurnKeySetting_HeaderBasedAuthenticationTag);

                TurnKeySetting_OpenIDConnectRedirectUrl =
                    GetSetting(settings, "OpenIDConnectRedirectUrl", TurnKeySetting_OpenIDConnectRedirectUrl);

                TurnKeySetting_OpenIDConnectResponseType =
                    GetSetting(settings, "OpenIDConnectResponseType", TurnKeySetting_OpenIDConnectResponseType);

                TurnKeySetting_OpenIDConnectAuthDomainUrl = GetSetting(settings, "OpenIDConnectAuthDomainUrl",
                    TurnKeySetting_OpenIDConnectAuthDomainUrl);

                TurnKeySetting_OpenIDConnectAppSecret =
                    GetSetting(settings, "OpenIDConnectAppSecret", TurnKeySetting_OpenIDConnectAppSecret);
                TurnKeySetting_OpenIDConnectScope =
                    GetSetting(settings, "OpenIDConnectScope", TurnKeySetting_OpenIDConnectScope);

                // Uses a literal "" fallback, so a later file without SharedSecret clears it; the
                // value is copied to GraphAPISupport on every file read.
                TurnKeySetting_SharedSecret =
                    GetSetting(settings, "SharedSecret",  "");
                
                GraphAPISupport.SysTokenCryptSecret = TurnKeySetting_SharedSecret;
                
                // Only "true" in any letter case gives true, and a missing element falls back to
                // false rather than to an earlier file's value.
                TurnKeySetting_ShowPII = GetSetting(settings, "ShowPII", "false").ToLower() == "true";

                TurnKeySetting_RemoveTurnkeyAppAfterMinutes = int.Parse(GetSetting(settings, "RemoveTurnkeyAppAfterMinutes", "10"));
                TurnKeySetting_NumberOfTurnkeyEcoSpacesToKeepWhenFree = int.Parse(GetSetting(settings, "NumberOfTurnkeyEcoSpacesToKeepWhenFree", "10"));
                
                // Example: "1" or "-5" is logged as illegal and becomes 2; the final value is
                // logged in every case.
                TurnKeySetting_AttackBreakThreshold = int.Parse(GetSetting(settings, "AttackBreakThreshold", "2"));
                if (TurnKeySetting_AttackBreakThreshold < 2)
                {
                    Common.CentralLogging(
                        "TurnKeySetting_AttackBreakThreshold has a ILLEGAL VALUE (will set to default 2) " +
                        TurnKeySetting_AttackBreakThreshold.ToString());
                    TurnKeySetting_AttackBreakThreshold = 2;
                }
                Common.CentralLogging("TurnKeySetting_AttackBreakThreshold set to " +
                                      TurnKeySetting_AttackBreakThreshold.ToString());

                // Boolean settings compare the lower-cased text with "true", so "True" or "TRUE"
                // gives true and any other text false; the fallback is the current value's
                // ToString, "True" or "False", which lower-cases to match.
                TurnKeySetting_HidePasswordLogin = GetSetting(settings,
                        "HidePasswordLogin", TurnKeySetting_HidePasswordLogin.ToString()).ToLower() == "true";

                TurnKeySetting_HideExternalLogin = GetSetting(settings,
                                                       "HideExternalLogin", TurnKeySetting_HideExternalLogin.ToString()).ToLower() ==
                                                   "true";

                TurnKeySetting_HideRegistration = GetSetting(settings,
                        "HideRegistration", TurnKeySetting_HideRegistration.ToString()).ToLower() == "true";
                
                // These two compare with != "false" instead, so any text other than "false", such
                // as "yes" or "1", turns them on; a missing element keeps the current value.
                TurnKeySetting_AllowUserToChooseSocialLoginEmail = GetSetting(settings,
                                                                       "AllowUserToChooseSocialLoginEmail", TurnKeySetting_AllowUserToChooseSocialLoginEmail.ToString()).ToLower() !=
                                                                   "false";
                TurnKeySetting_SkipExternalAccountConfirmationScreen = GetSetting(settings,
                                                                           "SkipExternalAccountConfirmationScreen", TurnKeySetting_SkipExternalAccountConfirmationScreen.ToString()).ToLower() !=
                                                                       "false";


                TurnKeySetting_AfterLogOutUrl = GetSetting(settings,
                    "AfterLogOutUrl", TurnKeySetting_AfterLogOutUrl);

                // Rendering options go straight into RenderSettings, not into a property of this
                // class.
                RenderSettings.UseAngularJSComponents =
                    (GetSetting(settings, "UseAngularJSComponents", RenderSettings.UseAngularJSComponents.ToString())
                     .ToLower() == "true");

                RenderSettings.AdvancedTables =
                    (GetSetting(settings, "AdvancedTables", RenderSettings.AdvancedTables.ToString())
                     .ToLower() == "true");

                // Split without removing empty entries: a missing element gives a list holding one
                // empty string, and "a,,b" keeps the empty middle entry.
                RenderSettings.TableColumnsExcludeNames =
                    GetSetting(settings, "TableColumnsExcludeNames", "")?.Split(',').ToList();


                TurnKeySetting_CurrentUserViewModel =
                    GetSetting(settings, "CurrentUserViewModel", TurnKeySetting_CurrentUserViewModel);

                TurnKeySetting_OrcidAuthentication_ClientId = GetSetting(settings,
                    "OrcidAuthentication_ClientId", TurnKeySetting_OrcidAuthentication_ClientId);

                TurnKeySetting_OrcidAuthentication_ClientSecret = GetSetting(settings,
                    "OrcidAuthentication_ClientSecret", TurnKeySetting_OrcidAuthentication_ClientSecret);

                TurnKeySetting_OrcidAuthenticationRedirectUrl = GetSetting(settings,
                    "OrcidAuthenticationRedirectUrl", TurnKeySetting_OrcidAuthenticationRedirectUrl);
                TurnKeySetting_OrcidSandbox = GetSetting(settings, "OrcidSandbox",
                    TurnKeySetting_OrcidSandbox.ToString()).ToLower() == "true";


                TurnKeySetting_TurnOffOWINButKeepSignalR =
                    GetSetting(settings, "TurnOffOWINButKeepSignalR", TurnKeySetting_TurnOffOWINButKeepSignalR.ToString()).ToLower() == "true";
                // A missing element gives an empty array, not null.
                TurnKeySetting_CodeDressAssemblies = (GetSetting(settings, "CodeDressAssemblies", "")).Split(
                    new[] {','}, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Only direct children of the root element are read, and found values are trimmed:
        /// "&lt;PortalGuid&gt; x &lt;/PortalGuid&gt;" gives "x". An element that exists but is
        /// empty returns "", not the fallback.
        /// </summary>
        private static string GetSetting(XDocument doc, string p, string returnthisifnotfound)
        {
            if (doc != null && doc.Root != null)
            {
                XElement dve = doc.Root.Element(p);
                if (dve != null && dve.Value != null) return dve.Value.Trim();
            }

            return returnthisifnotfound;
        }

        /// <summary>
        /// Root attributes are compared exactly, so siteAsset="True" does not match; siteAsset wins
        /// when both attributes are "true". When neither matches, nothing is written and the answer
        /// still ends with " and it worked".
        /// </summary>
        public static string UpdateTurnkeySettings(string appdatapath, string pathforcss, string pathforSiteAssets,
                                                   string pathviewoverrides, string settingsxml)
        {
            string answer = "";
            string debugpart = "";
            try
            {
                // A parse error or any later file error lands in the catch, which appends the
                // message to the progress text gathered so far, so the answer shows how far the
                // update got.
                XDocument doc = XDocument.Parse(settingsxml);
                if (doc.Root != null)
                {
                    XAttribute attr = doc.Root.Attribute("siteAsset");
                    XAttribute attrTurnkeySettings = doc.Root.Attribute("settingsfile");

                    if (attr != null && attr.Value == "true")
                    {
                        answer = OldStyleAssets(pathforSiteAssets, doc);
                    }
                    else if (attrTurnkeySettings != null && attrTurnkeySettings.Value == "true")
                    {
                        string filenameTotalReplace = appdatapath + Path.DirectorySeparatorChar.ToString() +
                                                      "TurnkeySettings.xml";

                        answer = answer + "Trying to save to here " + filenameTotalReplace;

                        // The whole uploaded document, including any Css and ViewOverrides
                        // elements, becomes TurnkeySettings.xml; settings are not reloaded here.
                        doc.Save(filenameTotalReplace);

                        XElement cleanTurnkeyElement = doc.Root.Element("TurnkeyClean");

                        if (cleanTurnkeyElement != null && !string.IsNullOrEmpty(cleanTurnkeyElement.Value) &&
                            cleanTurnkeyElement.Value.Trim().ToLower() == "true")
                        {
                            // The clean runs before the new CSS and overrides are written. It
                            // deletes tkusercss.css and the whole EXT_OverridePages folder, so
                            // only what this upload brings is left.
                            answer += CleanTurnkeySiteFromAllExtras(appdatapath);
                        }
                        else
                            answer += "NOT CleanAllExtras\r\n";

                        // OldStyleCss and OldStyleViewOverrides each do nothing when their element
                        // is missing from the upload.
                        answer += OldStyleCss(pathforcss, doc);


                        answer += OldStyleViewOverrides(pathviewoverrides, doc);
                    }
                }

                answer += " and it worked";
            }
            catch (Exception e)
            {
                answer = answer + " and it did not work " + e.Message + " debuginfo:" + debugpart;
            }

            return answer;
        }

        /// <summary>
        /// Deletes three stylesheet files under the content folder next to appdatapath, then
        /// empties six sibling folders while keeping the folders themselves. A failing file delete
        /// throws to the caller, while a failing folder is reported as text and the next folder
        /// still runs.
        /// </summary>
        public static string CleanTurnkeySiteFromAllExtras(string appdatapath)
        {
            string answer = "";
            answer += "Trying to CleanAllExtras\r\n";
            answer += DeleteIfExist(appdatapath + Path.DirectorySeparatorChar.ToString() + ".." +
                                    Path.DirectorySeparatorChar.ToString() + "content" +
                                    Path.DirectorySeparatorChar.ToString() + "tkusercss.css");
            answer += DeleteIfExist(appdatapath + Path.DirectorySeparatorChar.ToString() + ".." +
                                    Path.DirectorySeparatorChar.ToString() + "content" +
                                    Path.DirectorySeparatorChar.ToString() + "tkusercss.min.css");
            answer += DeleteIfExist(appdatapath + Path.DirectorySeparatorChar.ToString() + ".." +
                                    Path.DirectorySeparatorChar.ToString() + "content" +
                                    Path.DirectorySeparatorChar.ToString() + "scss" +
                                    Path.DirectorySeparatorChar.ToString() + "app.css");

            answer += DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar.ToString() + ".." +
                                            Path.DirectorySeparatorChar.ToString() + "EXT_Components");
            answer += DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar.ToString() + ".." +
                                            Path.DirectorySeparatorChar.ToString() + "EXT_LateBoundAssembly");
            answer += DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar.ToString() + ".." +
                                            Path.DirectorySeparatorChar.ToString() + "EXT_Scripts");
            answer += DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar.ToString() + ".." +
                                            Path.DirectorySeparatorChar.ToString() + "SiteAssets");
            answer += DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar.ToString() + ".." +
                                            Path.DirectorySeparatorChar.ToString() + "Views" +
                                            Path.DirectorySeparatorChar.ToString() + "EXT_OverridePages");
            answer += DeleteEverythingInDir(appdatapath + Path.DirectorySeparatorChar.ToString() + ".." +
                                            Path.DirectorySeparatorChar.ToString() + "ModelCodeAssemblies");

            
            return answer;
        }

        /// <summary>
        /// Top-level files go first, then each subdirectory is removed with its contents; a missing
        /// directory returns "". The first exception stops the rest of that directory and its
        /// message is returned.
        /// </summary>
        private static string DeleteEverythingInDir(string v)
        {
            try
            {
                if (Directory.Exists(v))
                {
                    foreach (string s in Directory.EnumerateFiles(v))
                    {
                        File.Delete(s);
                    }

                    foreach (string s in Directory.EnumerateDirectories(v))
                    {
                        Directory.Delete(s, true);
                    }
                }
            }
            catch (Exception e)
            {
                return "Issue with delete " + e.Message + "\r\n";
            }

            return "";
        }

        /// <summary>
        /// Expects a SiteAsset element with non-empty name and extension attributes and base64
        /// content. The decoded bytes go to name.extension in pathforSiteAssets, and empty content
        /// deletes that file instead. Invalid base64 throws to UpdateTurnkeySettings.
        /// </summary>
        private static string OldStyleAssets(string pathforSiteAssets, XDocument doc)
        {
            string answer = "";
            XElement siteAssetElement = doc.Root.Element("SiteAsset");
            if (siteAssetElement != null)
            {
                if (siteAssetElement.Attribute("name") != null && siteAssetElement.Attribute("extension") != null)
                {
                    string name = siteAssetElement.Attribute("name").Value;
                    string extension = siteAssetElement.Attribute("extension").Value;
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(extension))
                    {
                        byte[] contentbyte = Convert.FromBase64String(siteAssetElement.Value);

                        string fullassetnameandpath = pathforSiteAssets + Path.DirectorySeparatorChar.ToString() +
                                                      name + "." +
                                                      extension;

                        // A name such as "../web" resolves outside the folder, so the method
                        // returns an empty answer and writes nothing.
                        if (!IsPathInsideFolder(pathforSiteAssets, fullassetnameandpath))
                            return answer;

                        if (contentbyte != null && contentbyte.Length > 0)
                        {
                            File.WriteAllBytes(fullassetnameandpath, contentbyte);
                            answer = answer + " wrote asset " + name + "." + extension + "\r\n";
                        }
                        else
                        {
                            if (File.Exists(fullassetnameandpath))
                            {
                                File.Delete(fullassetnameandpath);
                                answer = answer + " Deleted asset override " + name + "." + extension + "\r\n";
                            }
                        }
                    }
                }
            }

            return answer;
        }

        /// <summary>
        /// Each child of ViewOverrides needs name and extension attributes plus content, pageScript
        /// and pageStyle children; an element lacking any of them is skipped without a message.
        /// </summary>
        private static string OldStyleViewOverrides(string pathviewoverrides, XDocument doc)
        {
            string answer = "";
            XElement viewoverridesElement = doc.Root.Element("ViewOverrides");
            if (viewoverridesElement != null && viewoverridesElement.Elements() != null)
            {
                foreach (XElement overrideelement in viewoverridesElement.Elements())
                {
                    if (overrideelement.Attribute("name") != null && overrideelement.Attribute("extension") != null)
                    {
                        string name = overrideelement.Attribute("name").Value;
                        string extension = overrideelement.Attribute("extension").Value;

                        bool injectContentInStandard = false;
                        if (overrideelement.Attribute("injectContentInStandard") != null)
                        {
                            // Compared lower-cased, so "True" also selects injection.
                            injectContentInStandard = overrideelement.Attribute("injectContentInStandard").Value
                                .ToLower() == "true";
                        }

                        XElement contentelement = overrideelement.Element("content");
                        XElement scriptelement = overrideelement.Element("pageScript");
                        XElement cssstyleelement = overrideelement.Element("pageStyle");

                        if (!string.IsNullOrEmpty(name)
                            && !string.IsNullOrEmpty(extension)
                            && contentelement != null && scriptelement != null && cssstyleelement != null)
                        {
                            string base64encodedcontent = contentelement.Value;
                            string base64encodedscript = scriptelement.Value;
                            string base64encodedcss = cssstyleelement.Value;

                            // All three parts are base64 UTF-8; an empty part decodes to "" and
                            // leads to a delete rather than a write below.
                            string contentDecoded =
                                System.Text.Encoding.UTF8.GetString(
                                    Convert.FromBase64String(base64encodedcontent ?? ""));
                            string contentDecodedScript =
                                System.Text.Encoding.UTF8.GetString(
                                    Convert.FromBase64String(base64encodedscript ?? ""));
                            string contentDecodedStyle =
                                System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64encodedcss ?? ""));

                            string filenameTotalReplace =
                                pathviewoverrides + Path.DirectorySeparatorChar.ToString() + name + "." + extension;

                            string filenameContentInView =
                                pathviewoverrides + Path.DirectorySeparatorChar.ToString() + name +
                                TurnkeyInterfaces.ViewOverrideConstants
                                    .ViewOverride_FilePostfix_ContentInStandard;
                            string filenameScriptInView =
                                pathviewoverrides + Path.DirectorySeparatorChar.ToString() + name +
                                TurnkeyInterfaces.ViewOverrideConstants
                                    .ViewOverride_FilePostfix_Script;
                            string filenameStyleInView =
                                pathviewoverrides + Path.DirectorySeparatorChar.ToString() + name +
                                TurnkeyInterfaces.ViewOverrideConstants
                                    .ViewOverride_FilePostfix_Css;

                            // All four target names are checked, and any one outside the folder
                            // skips the whole element, so no partial set is written.
                            if (!IsPathInsideFolder(pathviewoverrides, filenameTotalReplace)
                                || !IsPathInsideFolder(pathviewoverrides, filenameContentInView)
                                || !IsPathInsideFolder(pathviewoverrides, filenameScriptInView)
                                || !IsPathInsideFolder(pathviewoverrides, filenameStyleInView))
                                continue;

                            // The two modes exclude each other: injecting removes the full
                            // replacement name.extension and writes the three postfixed pieces,
                            // while full replacement writes name.extension and removes the pieces.
                            // Example: switching a view from replace to inject deletes its old
                            // name.extension.
                            if (injectContentInStandard)
                            {
                                answer += DeleteIfExist(filenameTotalReplace);
                                answer += WriteIfHasContentElseDelete(filenameContentInView, contentDecoded);
                                answer += WriteIfHasContentElseDelete(filenameScriptInView, contentDecodedScript);
                                answer += WriteIfHasContentElseDelete(filenameStyleInView, contentDecodedStyle);
                            }
                            else
                            {
                                answer += WriteIfHasContentElseDelete(filenameTotalReplace, contentDecoded);
                                answer += DeleteIfExist(filenameContentInView);
                                answer += DeleteIfExist(filenameScriptInView);
                                answer += DeleteIfExist(filenameStyleInView);
                            }
                        }
                    }
                }
            }

            return answer;
        }


        /// <summary>
        /// Writes tkusercss.css whenever a Css element exists, even an empty one, which leaves an
        /// empty file rather than deleting it.
        /// </summary>
        private static string OldStyleCss(string pathforcss, XDocument doc)
        {
            string answer = "";
            XElement cssElement = doc.Root.Element("Css");
            if (cssElement != null)
            {
                string allcss =
                    System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(cssElement.Value ?? ""));
                File.WriteAllText(
                    pathforcss + Path.DirectorySeparatorChar.ToString() + "tkusercss.css", allcss);
                answer += " wrote tkusercss.css\r\n";
            }

            return answer;
        }


        /// <summary>
        /// Both paths are made absolute before comparing, so ".." segments are resolved first. The
        /// trailing separator keeps "/site/assets2/x" from matching folder "/site/assets", and the
        /// length check rejects the folder itself. Letter case is ignored only on Windows.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string basePath = Path.GetFullPath(folder + Path.DirectorySeparatorChar.ToString());
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar.ToString();
            string fullPath = Path.GetFullPath(path);
            StringComparison comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return fullPath.StartsWith(basePath, comparison) && fullPath.Length > basePath.Length;
        }

        /// <summary>
        /// Null or empty text deletes the file instead of writing an empty one.
        /// </summary>
        private static string WriteIfHasContentElseDelete(string filename, string contentDecoded)
        {
            if (!string.IsNullOrEmpty(contentDecoded))
            {
                File.WriteAllText(filename, contentDecoded);
                return " wrote " + Path.GetFileName(filename) + "\r\n";
            }
            else
            {
                return DeleteIfExist(filename);
            }
        }

        /// <summary>
        /// Returns "" when there is nothing to delete; a failing delete throws to the caller.
        /// </summary>
        private static string DeleteIfExist(string filenameTotalReplace)
        {
            if (File.Exists(filenameTotalReplace))
            {
                File.Delete(filenameTotalReplace);
                return " Deleted " + Path.GetFileName(filenameTotalReplace) + "\r\n";
            }
            else
                return "";
        }

        /// <summary>
        /// Only the last-write time changes and the content stays as it is. A missing file or a
        /// failure is reported in the returned text rather than thrown.
        /// </summary>
        public static string RestartByThoucingWebConfig(string fullpathToWebConfig)
        {
            string answer = "Trying touch this " + fullpathToWebConfig;
            try
            {
                if (File.Exists(fullpathToWebConfig))
                {
                    File.SetLastWriteTimeUtc(fullpathToWebConfig, DateTime.UtcNow);
                    answer += " and it worked";
                }
                else
                    answer += " but file not found";
            }
            catch (Exception e)
            {
                answer = answer + " failed " + e.Message;
            }

            return answer;
        }


        #region license stuff

        /// <summary>
        /// Starts a check only when the last successful reply is more than an hour old and the
        /// request counter is zero. Before any success that time is DateTime.MinValue, so the first
        /// call passes the hourly test.
        /// </summary>
        public static void ConsiderCheckLicense(string siteinfo)
        {
            if (_lastSuccessfullLicenseServerAccess.AddHours(1) < DateTime.Now && _licenseServerAccessStarted == 0)
            {
                ActuallyCheckLicense(siteinfo);
            }
        }

        /// <summary>
        /// Counts every ActuallyCheckLicense call, including those that return early.
        /// </summary>
        private static int _licenseChecks = 0;

        private static void ActuallyCheckLicense(string siteinfo)
        {
            _licenseChecks++;
            // After a failed request, calls go through only when the count is a multiple of 50,
            // such as the 50th and 100th calls.
            if (_licenseServerMightBeDown)
            {
                if (_licenseChecks % 50 != 0)
                    return;
            }

            // The request runs on its own thread, so the caller never waits; the static license
            // fields are then updated from that thread.
            new Thread(() =>
            {
                WebClient wc = new WebClient();
                string product = "MDTK";

                string license = TurnKeySetting_LicenseToken;

                // The configured token is sent only when it starts with the product code;
                // otherwise siteinfo is sent as the license identity as well.
                if (TurnKeySetting_LicenseToken == null || !TurnKeySetting_LicenseToken.StartsWith("MDTK"))
                {
                    license = siteinfo;
                }

                string installationid = siteinfo;

                string userinfo = siteinfo;
                // A configured PortalGuid replaces siteinfo as the user identity.
                if (!string.IsNullOrEmpty(TurnKeySetting_PortalGuid)) userinfo = TurnKeySetting_PortalGuid;

                string enginebuildversion = "7.2.0.16750";


                try
                {
                    _licenseServerAccessStarted++;
                    string license_url =
                        "https://license-portal.example/api/CheckLicense?xml=<root><LicenseIdentity>" +
                        license +
                        "</LicenseIdentity><InstallationIdentity>" + installationid +
                        "</InstallationIdentity><UserIdentity>" + userinfo +
                        "</UserIdentity><Product>" + product + "</Product>" +
                        "<version>" + enginebuildversion + "</version>" +
                        "</root>";
                    // A download failure, such as no connection, goes to the catch and marks the
                    // server as possibly down; HandleAnswerFromCheckLicense catches its own
                    // errors.
                    string answer = wc.DownloadString(new Uri(license_url));
                    HandleAnswerFromCheckLicense(answer);
                }
                catch
                {
                    _licenseServerAccessStarted--;
                    _licenseServerMightBeDown = true;
                }
            }).Start();
        }

        private static void
            HandleAnswerFromCheckLicense(string answer)
        {
            try
            {
                string answer2 = answer;
                // A reply wrapped in double quotes, as a JSON string would be, is unwrapped first:
                // "\"<r/>\"" becomes "<r/>".
                if (answer2.Length > 2 && answer2[0] == '"' && answer2[answer2.Length - 1] == '"')
                    answer2 = answer2.Substring(1, answer2.Length - 2);

                XDocument doc2 = XDocument.Parse(answer2);
                if (doc2.Root != null)
                {
                    XElement dve = doc2.Root.Element("isvalid");
                    // Only the exact text "True" counts as valid; "true" or "1" gives false.
                    if (dve != null) _licenseIsValid = dve.Value == "True";

                    dve = doc2.Root.Element("expdate");
                    // DateTime.Parse uses the current culture; text it cannot read throws, and the
                    // catch then leaves the success time unchanged even though isvalid may already
                    // be set.
                    if (dve != null && dve.Value != null) _licenseExpDate = DateTime.Parse(dve.Value);

                    dve = doc2.Root.Element("nag");
                    if (dve != null)
                    {
                        if (dve.Value == "2") _naglevel = 2;

                        if (dve.Value == "1") _naglevel = 1;

                        if (dve.Value == "0") _naglevel = 0;
                    }

                    dve = doc2.Root.Element("comment");
                    if (dve != null)
                    {
                        _commentAboutValidity = dve.Value;
                    }
                }

                // Reached only when the parse and every element succeeded; this time drives both
                // the hourly recheck and the two-day window in GetLicenseInfoForRibbon.
                _lastSuccessfullLicenseServerAccess = DateTime.Now;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: an invalid license whose last success was yesterday gives "LIC.ISSUE"; an
        /// invalid one whose last success was three days ago, or that has never had a successful
        /// reply, gives "".
        /// </summary>
        public static object GetLicenseInfoForRibbon()
        {
            if (!LicenseIsValid && _lastSuccessfullLicenseServerAccess > DateTime.Now.AddDays(-2))
                return "LIC.ISSUE"; // only show when false (incorrect) and recent
            return "";
        }

        #endregion
    }
}
