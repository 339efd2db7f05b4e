/*
 * Wraps one pooled ecospace for a session and registers itself in it as the external late-bound
 * service, so late-bound model methods are routed into Execute here. Execute first tries
 * CheckAndHandleSupportedImports: two pattern-based handlers, then a built-in switch on classifier
 * and method names. That switch covers QR and barcode images, portal calls for SysUser,
 * SysSingleton settings, chat completions, model LiveUpdate and view state cookies. Calls it does
 * not handle go to an optional implementation loaded from an external assembly, kept in static
 * fields and retried at most once every five minutes. ReturnEcoSpace and CleanForFree give the
 * ecospace back to the pool, and after that EcoSpace is null.
 */
namespace TurnKeyEcoSpaceWithModelFromServer {
	using System;
	using System.IO;
	using System.Net.Http;
	using Eco.Services;
	using TurnkeyInterfaces;
/// One of the four main classes to look at to understand logic flow
/// 
/// The others are:
///      TurnKeyEcoSpaceCreator - pool
///      AppCompleteAdminEcoSpace - model
///      TurnKeyEcoSpace - model with controller 
/// 
/// 
/// Inherits from the IExternalLateBoundService to be able to handle the statement
/// "ExternalLateBound" as a navigation - and hook-in the method "ExecuteExternalLateBound" 
/// 
/// Borrowed from the pool. Holds it for a session (token) and uses the ecospace to apply the last seen viewmodel
/// 
/// QR and barcode built into late-bound methods. 
	public class TurnKeyEcoSpaceWrapper : Eco.Services.IExternalLateBoundService, Eco.MVC.IEcoSpaceCacheWrapper, Eco.Services.IExecutionAndDebug {
		
/// Just for debugging/performance tuning. Hopefully not confused by threads.
		public int WrapperNumber = WrapperCounter++;
		/// <summary>
		/// Static counter behind WrapperNumber; the post-increment gives the first wrapper 0, the
		/// next 1, and so on.
		/// </summary>
		private static int WrapperCounter;
		/// <summary>
		/// Taken when the wrapper is built and copied into the runtime information snapshot.
		/// </summary>
		public DateTime Created = DateTime.Now;
		/// <summary>
		/// Set by the constructor and cleared by ReturnEcoSpace; members that dereference it, such
		/// as PruneResources and InstallCurrentUser, need to be called while it is still set.
		/// </summary>
		private Eco.Handles.DefaultEcoSpace _runningEcoSpace;
		/// <summary>
		/// Folder given to InitExternalLateBound; the external assembly file name is appended to it
		/// in LoadExternalAssembly.
		/// </summary>
		private static string _pathToExternalAssembly;
		private static string _ExternalAssembly;
		/// <summary>
		/// Starts at DateTime.MinValue, so the first EnsureExternalAssemblyLoaded call always
		/// attempts a load.
		/// </summary>
		private static DateTime _ExternalAssemblyLastLoadTry;
		/// <summary>
		/// Shared by every wrapper; null until a loadable implementation is found, and left as it
		/// was if a later load attempt finds no file.
		/// </summary>
		private static Eco.Services.IExternalLateBoundService _IExternalLateBoundService;
		/// <summary>
		/// Base address for the Consume post and the GetPurchaseUrl link built in
		/// CheckAndHandleSupportedImports.
		/// </summary>
		private string _purchaseenv = "https://portal.example";
		public static Func<Eco.ObjectRepresentation.IObject, string, string> ImplementationOfPasswordHashing_HashPassword;
		public static Func<Eco.ObjectRepresentation.IObject, string, string, int> ImplementationOfPasswordHashing_VerifyHashedPassword;
		
/// This is the model instance encapsulated here - wrapped by this - with this special wrapper
		public Eco.Handles.DefaultEcoSpace EcoSpace {
			get {
				// Returns null once the ecospace has been handed back to the pool.
				return this._runningEcoSpace;
			}
		}
		public EcoSpaceGenericx.IEcoSpaceExecutableByTurnkey EcoSpaceExecutableByTurnkey {
			get {
				// The constructor rejects ecospaces without this interface, so this is null only
				// after the ecospace has been returned.
				return this._runningEcoSpace as EcoSpaceGenericx.IEcoSpaceExecutableByTurnkey;
			}
		}
		
/// Stored to clean the pool
		private EcoSpaceGenericx.RunningModelEcoSpaceBase RunningEcoSpace {
			get {
				// Null when the wrapped ecospace does not derive from RunningModelEcoSpaceBase, in
				// which case the constructor skips Init.
				return this._runningEcoSpace as EcoSpaceGenericx.RunningModelEcoSpaceBase;
			}
		}
		
/// Wrap an ecospace for use by TurnKey - holds caches on Viewmodel and App model
		public TurnKeyEcoSpaceWrapper(Eco.Handles.DefaultEcoSpace ecoSpace, bool viewModelsHasChanged) {
			// The check guarantees that EcoSpaceExecutableByTurnkey is non-null for as long as the
			// ecospace is held.
			if (!(ecoSpace is EcoSpaceGenericx.IEcoSpaceExecutableByTurnkey)) 
				throw new System.Exception("IEcoSpaceExecutableByTurnkey");
			
			//Does an Init on pooled creation - nothing needed on wrap of the same model
			this._runningEcoSpace = ecoSpace;
			// The ecospace is activated before Init and before service registration, which both
			// work on a live ecospace.
			this._runningEcoSpace.Active = true;
			
			//Also inits model for TurnKey - done only on execution of pooler creation - to preserve Undo-stack on the 
			//Model.
			if (this.RunningEcoSpace != null) this.RunningEcoSpace.Init(viewModelsHasChanged);
			// After this registration, ExternalLateBound calls made in the model reach the
			// explicit Execute implementation below.
			this._runningEcoSpace.RegisterEcoService<Eco.Services.IExternalLateBoundService>(this);
		}
		public string GetLatestAvailableChecksum() {
			// Gives "unknowncs" when no ecospace is held, so callers comparing checksums get a
			// stable string instead of an exception.
			if (this.EcoSpaceExecutableByTurnkey == null) return "unknowncs";
			else return this.EcoSpaceExecutableByTurnkey.GetLatestAvailableChecksum();
		}
		public string CreationChecksum {
			get {
				if (this.EcoSpaceExecutableByTurnkey == null) return "unknowncs";
				else return this.EcoSpaceExecutableByTurnkey.CreationChecksum;
			}
		}
		/// <summary>
		/// Hand-over flags and the borrow and return bookkeeping below are set from outside;
		/// GetRuntimeInformation reads the timestamps and request info.
		/// </summary>
		public bool EcoSpaceTemporaryHandedOverToMVC { get;  set; }
		public bool TemporaryHandOverEcoSpaceToMVCWasAsync { get; set; }
		public DateTime LastBorrowed;
		public DateTime LastBorrowedAgain;
		public DateTime LastReturned;
		public string AsyncExceptionsOnLastReturn;
		public TurnKeyEcoSpaceRequestInfo LastRequestInfo;
		public DateTime? ReserveForSessionUntil;
		public string RemoteIP;
		/// <summary>
		/// Lazy cache for ModelHasSysUser; the second flag records that the lookup has been done,
		/// whatever its result.
		/// </summary>
		private bool _modelHasSysUser = false;
		private bool _modelHasSysUserInitiated = false;
		
/// Returns the ecospace wrapped into the creator pool
		internal void ReturnEcoSpace() {
			// The static pool method takes the ecospace back; clearing the field makes this
			// wrapper stop referring to it.
			EcoSpaceGenericx.RunningModelEcoSpaceBase.ReturnEcoSpace(this._runningEcoSpace);
			this._runningEcoSpace = null;
		}
		
/// Install current user - with the session id as distinct parameter
/// It is sent from the client -OR- - taken from CallContext (remote)
/// This one is preferred since it is clearly visibly in the code that it is a problem if it is null....
		public void InstallCurrentUser(string userName,string sessionid) {
			((Eco.Services.IAsyncSupportService)Eco.Services.EcoServiceHelper.GetAsyncSupportService(this.EcoSpace)).PerformTaskAsyncWaitUntilFinished(() => {
				// Runs inside PerformTaskAsyncWaitUntilFinished, so the caller blocks until the
				// user has been installed.
				Eco.Services.IUndoService undoService=Eco.Services.EcoServiceHelper.GetUndoService(this.EcoSpace);
				// A new named undo block is opened only when no transaction is running, so an
				// ongoing transaction is not split.
				if (!undoService.IsInTransaction) {
					undoService.StartUndoBlock(undoService.GetUniqueBlockName("ADMINBLOCK"));
				}
				// Models without a SysUser class skip the install, and the call then has no effect
				// beyond the undo block.
				if (this.ModelHasSysUser) {
					MDriven.ASPNETIdentity.SysUserManager.InstallUserInSysSingletonFromName(this.EcoSpace,userName,sessionid);
				}
			});
		}
		public bool UserIsAuthenticated() {
			// Answers from the SysUser state of the wrapped ecospace, so the answer depends on an
			// earlier InstallCurrentUser.
			return MDriven.ASPNETIdentity.SysUserManager.HasExistingUser(this.EcoSpace);
		}
		private bool ModelHasSysUser {
			get {
				// The classifier lookup happens once per wrapper; GetRuntimeInformation reads the
				// field directly, so it reports false until this property has been read at least
				// once.
				if (!_modelHasSysUserInitiated) this._modelHasSysUser=this.EcoSpace.TypeSystem.GetClassifierByName("SysUser")!=null;
				_modelHasSysUserInitiated=true;
				return this._modelHasSysUser;
			}
		}
		public int EcoSpaceTemporaryHandedOverToMVCCount { get; internal set; }
		public StreamingApp.StreamingViewModel LatestKnownViewModel { get; internal set; }
		public void PruneResources(bool LowMemoryCondition) {
			// Passes the low-memory flag straight to the ecospace; it needs a held ecospace.
			this._runningEcoSpace.PruneResources(LowMemoryCondition);
		}
		public void CleanForFree() {
			// Clearing the view model first means a later FillWithCurrentView call finds nothing
			// and leaves the cookie as it is.
			this.LatestKnownViewModel=null;
			ReturnEcoSpace();
		}
		
#region IExecutionAndDebug
		public Eco.Services.EcoRuntimeInformation GetRuntimeInformation(Eco.Services.IExecutionAndDebug owner,Eco.Services.DebugSettingsStack settings,int depth) {
			// Builds a diagnostic snapshot; the settings are cloned so the snapshot keeps the
			// values used even if the stack changes later.
			TurnKeyEcoSpaceWrapperRuntimeInformation result=new TurnKeyEcoSpaceWrapperRuntimeInformation();
			result.UsedSettings=settings.Clone();
			
			// Ecospace-dependent details are filled only while an ecospace is held; a returned
			// wrapper reports just its bookkeeping.
			if (this._runningEcoSpace!=null) { //...EcoSpace was returned
				// Recursion into the ecospace needs depth above zero and one of the three
				// settings; it passes depth - 1, so depth 1 lets the ecospace report with depth 0.
				if ((depth > 0) && ((settings.GetBoolValue("ShowOclDetails")||settings.GetBoolValue("CollectEcoSpaceDetails"))||settings.GetBoolValue("ShowEcoSpaceDerivedMembers")))
					result.DefaultEcoSpaceRuntimeInformation=this._runningEcoSpace.GetRuntimeInformation(this,settings,depth - 1) as Eco.Handles.DefaultEcoSpace.DefaultEcoSpaceRuntimeInformation;
				result.CodeDressInfo=this.EcoSpaceExecutableByTurnkey.CodeDressingInfo;
				// Matching checksums are shown plainly; creation "a" against latest "b" gives
				// "WRONG CS a correct:b".
				if (this.EcoSpaceExecutableByTurnkey.CreationChecksum == this.EcoSpaceExecutableByTurnkey.GetLatestAvailableChecksum())
					result.ChecksumInfo=this.EcoSpaceExecutableByTurnkey.CreationChecksum;
				else result.ChecksumInfo="WRONG CS " + this.EcoSpaceExecutableByTurnkey.CreationChecksum + " correct:" + this.EcoSpaceExecutableByTurnkey.GetLatestAvailableChecksum();
				if (this.EcoSpaceExecutableByTurnkey.DeactivatedAndDisposed) {
				}
			}
			// Reads the cached field rather than the ModelHasSysUser property, so this read never
			// triggers the lookup.
			result.ModelHasSysUser=this._modelHasSysUser;
			
			//...EcoSpaceTurnkey
			result.WrapperNumber=this.WrapperNumber;
			result.Created=Created;
			result.LastBorrowed=this.LastBorrowed;
			result.LastBorrowedAgain=this.LastBorrowedAgain;
			result.LastReturned=this.LastReturned;
			result.LastRequestInfo=this.LastRequestInfo;
			result.ReserveForSessionUntil=this.ReserveForSessionUntil;
			if (this._runningEcoSpace!=null)
			foreach (var asyncExc in EcoServiceHelper.GetAsyncSupportService(this._runningEcoSpace).AsyncExceptions.ToArray()) {
				// AsyncErrors starts null and string concatenation treats that as empty, so two
				// errors e1 and e2 give "e1, e2, " with a trailing separator.
				result.AsyncErrors=result.AsyncErrors + asyncExc + ", ";
			}
			return result;
		}
#endregion
		
		public static void InitExternalLateBound(string path) {
			// The path must be set before loading, since LoadExternalAssembly builds the file name
			// from it.
			_pathToExternalAssembly=path;
			EnsureExternalAssemblyLoaded();
		}
		private static void EnsureExternalAssemblyLoaded() {
			// The timestamp is updated before loading, so a failing load throws once and is not
			// attempted again for five minutes.
			if (DateTime.Now>_ExternalAssemblyLastLoadTry.AddMinutes(5.0)){
				_ExternalAssemblyLastLoadTry=DateTime.Now;
				LoadExternalAssembly();
			}
		}
		private static void LoadExternalAssembly() {
			// The assembly resolve handler is set up before LoadFrom, so dependencies of the
			// external assembly can be resolved.
			EcoSpaceGenericx.AssemblyHandling.EnsureAssemblyResolveSet();
			// Fixed file name in the configured folder; if the file is absent nothing happens and
			// the previous implementation, or null, stays.
			_ExternalAssembly=_pathToExternalAssembly + Path.DirectorySeparatorChar + "TurnKey_ExternalLateBound.dll";
			if (File.Exists(_ExternalAssembly)) {
				try {
					System.Reflection.Assembly ass=System.Reflection.Assembly.LoadFrom(_ExternalAssembly);
					// Every type exposing the interface is instantiated in turn, and the last one
					// found is the one kept.
					foreach (Type aType in ass.GetTypes()) {
						// GetInterface matches by name, so a type built against another copy of
						// the interface also matches; the as-cast below catches that case.
						if (aType.GetInterface("IExternalLateBoundService")!=null) {
							Eco.Services.IExternalLateBoundService ext=Activator.CreateInstance(aType) as Eco.Services.IExternalLateBoundService;
							if (ext==null) throw new Exception("Multiple versions of the IExternalLateBoundService interface detected. Make you use the a fresh Eco.Interfaces.dll \r\n" + _ExternalAssembly);
							_IExternalLateBoundService=ext;
						};
					};
				} catch (Exception e) {
					// Wraps any load failure, including the interface-version one thrown above,
					// with the file path and a hint to fix or remove it.
					throw new Exception("The IExternalLateBoundService implementation is not loadable.\r\n" + _ExternalAssembly + "\r\nFix or remove\r\n" + e.Message);
				}
			}
		}
		
		//The implementation:
		Eco.ObjectRepresentation.IElement Eco.Services.IExternalLateBoundService.Execute(Eco.UmlRt.IClassifier classifier,Eco.ObjectRepresentation.IObject theobject,Eco.UmlRt.IMethod method,Eco.ObjectRepresentation.IModifiableVariableList variableList) {
			// Built-in handling wins; the external implementation is asked only when nothing
			// built-in matched, and null is returned when neither exists.
			Eco.ObjectRepresentation.IElement res;
			
			if (this.CheckAndHandleSupportedImports(classifier,theobject,method,variableList,out res)) return res;
			else {
				// Checking again on each unhandled call lets an assembly placed later be picked up
				// within five minutes.
				EnsureExternalAssemblyLoaded();
				if (_IExternalLateBoundService!=null) {
					try {
						return _IExternalLateBoundService.Execute(classifier,theobject,method,variableList);
					} catch (Exception e) {
						// Wraps errors from the external implementation with the file and the
						// Classifier.Method name to show where they came from.
						throw new Exception("Error in IExternalLateBoundService.\r\n" + _ExternalAssembly + "\r\nError seen when executing this method:" + classifier.Name + "." + method.Name + " \r\n" + e.Message);
					}
				} else return null;
			}
		}
		
		//We have the cookie passed from the ecoSpace - that is set from the Controller
		//
		private System.Net.Http.HttpClient GetSharedClient(Eco.ObjectRepresentation.IEcoServiceProvider sp) {
			// The shared client comes from the open document service of the calling object's
			// provider; the as-cast gives null if it is not an HttpClient.
			var odoc=Eco.Services.EcoServiceHelper.GetEcoService<Eco.Services.IOpenDocumentService>(sp);
			return odoc.GetSharedHttpClient() as System.Net.Http.HttpClient;
		}
		private bool CheckAndHandleSupportedImports(Eco.UmlRt.IClassifier classifier,Eco.ObjectRepresentation.IObject theobject,Eco.UmlRt.IMethod method,Eco.ObjectRepresentation.IModifiableVariableList variableList,out Eco.ObjectRepresentation.IElement result) {
			// Filled in by the first handler pass with what is needed to decide whether a token
			// retry is needed.
			MDriven.Net.Http.InfoToDecernIfWeNeedNewAccessToken tokeninfo=new MDriven.Net.Http.InfoToDecernIfWeNeedNewAccessToken();
			bool foundAndDone=MDriven.Net.Http.PatternBasedMethodsPrio1.CheckAndHandleSupportedImports(this.EcoSpace,GetSharedClient(theobject.ServiceProvider),classifier,theobject,method,variableList,out result,tokeninfo);
			//If we refresh currentuser with fresh access token - with good refresh token - and the result was bad. 
			//Then we force refresh and try once again.
			if (foundAndDone&&tokeninfo.WeShouldGetNewAccessTokenAndTryAgain()) {
				// After a forced refresh the same handler runs exactly once more with the same
				// tokeninfo; there is no further retry whatever it yields.
				OpenIdConnectAccessToken.ForceRefreshAccessTokenOnCurrentUser(GetSharedClient(theobject.ServiceProvider),theobject.ServiceProvider);
				foundAndDone=MDriven.Net.Http.PatternBasedMethodsPrio1.CheckAndHandleSupportedImports(this.EcoSpace,GetSharedClient(theobject.ServiceProvider),classifier,theobject,method,variableList,out result,tokeninfo);
			}
			if (foundAndDone) {
				return true;
			}
			// The second handler runs only when the first did not handle the call, and it receives
			// result by ref.
			foundAndDone=MDriven.ASPNETIdentity.PatternBasedMethodsPrio2.CheckAndHandleSupportedImports(this.EcoSpace,GetSharedClient(theobject.ServiceProvider),classifier,theobject,method,variableList,ref result);
			if (foundAndDone) {
				return true;
			}
			// Reset so that any call not matched by the name switch below returns false with a
			// null result.
			result=null;
			// Dispatch is on exact, case-sensitive classifier and method names.
			if (classifier.Name=="ZXing") {
				if (method.Name=="QRImage") {
					bool wasok;
					result=this.HandleQRAndBarcode(true,theobject.ServiceProvider,variableList,out wasok);
					// HandleQRAndBarcode throws on failure, so wasok is true whenever it returns
					// normally.
					if (wasok) return true;
				} else if (method.Name=="BarcodeImage") {
					bool wasok;
					result=this.HandleQRAndBarcode(false,theobject.ServiceProvider,variableList,out wasok);
					if (wasok) return true;
				}
			} else if (classifier.Name=="SysUser") {
				if (method.Name=="Consume") {
					//Token == Enlarge with TurnKey order
					string amount=((Eco.ObjectRepresentation.IExternalVariableList)variableList)["amount"].Element.GetValue<double>().ToString(System.Globalization.CultureInfo.InvariantCulture);
					string message=((Eco.ObjectRepresentation.IExternalVariableList)variableList)["message"].Element.GetValue<string>();
					var variableTag=((Eco.ObjectRepresentation.IExternalVariableList)variableList)["tag"];
					string tag="";
					// When the tag variable comes back null, an empty Tag field is posted instead.
					if (variableTag!=null) tag=variableTag.Element.GetValue<string>();
					
					// This post uses its own new client rather than the shared client used by the
					// other handlers.
					var _httpClient = new System.Net.Http.HttpClient();
					// The boundary is given explicitly and repeated in the Content-Type header set
					// further down, so both agree.
					var formcontent=new System.Net.Http.MultipartFormDataContent("--BOUNDARY");
					string vIOGuidReference=TurnkeySettingFromFile.TurnKeySetting_SharedSecret;
					string vLocalGuidId=TurnkeySettingFromFile.TurnKeySetting_PortalGuid;
					string vpwd="=";
					// Stamp = portal guid + "=" + current UTC time text, encrypted with the shared
					// secret; the time text uses the current culture's format.
					string vSecurityStamp = Eco.Support.MDrivenEncrypt.EncryptString(vIOGuidReference,vLocalGuidId + vpwd + DateTime.UtcNow.ToUniversalTime().ToString());
					var pGuid=((Eco.ObjectRepresentation.IFeatured)theobject).Properties["Guid"];
					// Consume needs a Guid property on the object; its value's ToString becomes
					// the LocalGuidId field.
					if (pGuid==null) throw new Exception("Must have Guid property to use Consume");
					var guid=((Eco.ObjectRepresentation.IElement)pGuid).GetValue<Object>();
					string vguid=guid.ToString();
					
					formcontent.Add(new System.Net.Http.StringContent(amount),"Amount");
					formcontent.Add(new System.Net.Http.StringContent(message),"Message");
					formcontent.Add(new System.Net.Http.StringContent(vSecurityStamp),"SecurityStamp");
					formcontent.Add(new System.Net.Http.StringContent(vguid),"LocalGuidId");
					formcontent.Add(new System.Net.Http.StringContent(tag),"Tag");
					formcontent.Headers.ContentType=System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data; boundary=--BOUNDARY");
					// .Result blocks the calling thread until the post completes.
					var postresult=_httpClient.PostAsync(_purchaseenv + "/TurnkeyRest/Post?command=Consume&id=" + TurnkeySettingFromFile.TurnKeySetting_PortalGuid,formcontent).Result;
					// Both outcomes count as handled: success returns the response body, failure
					// returns text such as "NotFound:Not Found".
					if (postresult.IsSuccessStatusCode) {
						result=Eco.Services.EcoServiceHelper.GetVariableFactoryService(theobject.ServiceProvider).CreateConstant(postresult.Content.ReadAsStringAsync().Result);
						return true;
					} else {
						result=Eco.Services.EcoServiceHelper.GetVariableFactoryService(theobject.ServiceProvider).CreateConstant(postresult.StatusCode.ToString()+":"+postresult.ReasonPhrase);
						return true;
					}
				} else if (method.Name=="GetSecurityStamp") {
					var vIOGuidReference=TurnkeySettingFromFile.TurnKeySetting_SharedSecret;
					string vLocalGuidId=TurnkeySettingFromFile.TurnKeySetting_PortalGuid;
					string vpwd="=";
					// Same stamp recipe as Consume, returned to the caller instead of being
					// posted.
					result=Eco.Services.EcoServiceHelper.GetVariableFactoryService(theobject.ServiceProvider).CreateConstant(Eco.Support.MDrivenEncrypt.EncryptString(vIOGuidReference,vLocalGuidId + vpwd + DateTime.UtcNow.ToUniversalTime().ToString()));
					return true;
				} else if (method.Name=="GetPurchaseUrl") {
					var pGuid=((Eco.ObjectRepresentation.IFeatured)theobject).Properties["Guid"];
					if (pGuid==null) throw new Exception("Must have Guid property to use Consume");
					var guid=((Eco.ObjectRepresentation.IElement)pGuid).GetValue<Object>();
					string vguid=guid.ToString();
					
					var vIOGuidReference=TurnkeySettingFromFile.TurnKeySetting_SharedSecret;
					string vLocalGuidId=TurnkeySettingFromFile.TurnKeySetting_PortalGuid;
					string vpwd="=";
					string vSecurityStamp1 = Eco.Support.MDrivenEncrypt.EncryptString(vIOGuidReference,vLocalGuidId + vpwd + DateTime.UtcNow.ToUniversalTime().ToString());
					// The encrypted stamp is Base64-encoded from its UTF-8 bytes before it goes
					// into the URL.
					string vSecurityStamp = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(vSecurityStamp1));
					
					var amount=((Eco.ObjectRepresentation.IExternalVariableList)variableList)["amount"].Element.GetValue<double>().ToString(System.Globalization.CultureInfo.InvariantCulture);
					var amountreadonly=((Eco.ObjectRepresentation.IExternalVariableList)variableList)["amountreadonly"].Element.GetValue<bool>();
					var vtag=((Eco.ObjectRepresentation.IExternalVariableList)variableList)["tag"].Element.GetValue<string>();
					var vproduct=((Eco.ObjectRepresentation.IExternalVariableList)variableList)["product"].Element.GetValue<string>();
					// For amount 10 and amountreadonly true the URL carries
					// "vPayAmount=10&vPayAmountRO=True", since bool.ToString is capitalised.
					string url=_purchaseenv+"/DWV?v=ConsumerPurchase&vLocalGuidId="+vguid+"&vSecurityStamp="+vSecurityStamp + "&vPayAmount="+amount+"&vPayAmountRO="+amountreadonly.ToString() + "&vTag="+vtag + "&vProduct="+vproduct;
					result=Eco.Services.EcoServiceHelper.GetVariableFactoryService(theobject.ServiceProvider).CreateConstant(url);
					return true;
				} else if (method.Name=="OpenIdConnectAccessTokenRefresh") {
					// Returns whatever text RefreshAccessToken produces for this object, using the
					// shared client.
					result=Eco.Services.EcoServiceHelper.GetVariableFactoryService(theobject.ServiceProvider).CreateConstant(OpenIdConnectAccessToken.RefreshAccessToken(GetSharedClient(theobject.ServiceProvider),theobject));
					return true;
				}
			} else if (classifier.Name=="SysSingleton") {
				if (method.Name=="GetSystemUrl") {
					result=Eco.Services.EcoServiceHelper.GetVariableFactoryService(theobject.ServiceProvider).CreateConstant(AppCompleteGenericCommon.Common.GetApplicationServerUrl());
					return true;
				} else if (method.Name=="MiscSetting") {
					//parameter portalSetting.resetcss
					var setting=((Eco.ObjectRepresentation.IExternalVariableList)variableList)["setting"].Element.GetValue<string>();
					// Only "resetcss", in any letter case, has an effect; any other setting is
					// still reported as handled, with a null result.
					if (setting.ToLower()=="resetcss") {
						Eco.MVC.StylesInModelCssGenerator.ReEvaluateNextTime();
					}
					return true;
				}
			} else if (classifier.Name=="SysOpenAIChatSession") {
				if (method.Name=="Generate") {
					// Reported as handled with a null result; errors end up in the session's
					// LastStatus instead of being thrown.
					ManageSysOpenAIChatSessionGenerate(theobject.ServiceProvider,theobject);
					return true;
				}
			} else if (classifier.Name=="LiveUpdate") {
				if (method.Name=="Perform") {
					ManageAllLiveUpdate(theobject.ServiceProvider);
					return true;
				}
			} else if (classifier.Name=="SysViewStateCookie") {
				if (method.Name=="FillWithCurrentView") {
					UpdateSysViewStateCookie(theobject.ServiceProvider,theobject);
					return true;
				}
			}
			return false;
		}
		
		private void UpdateSysViewStateCookie(Eco.ObjectRepresentation.IEcoServiceProvider serviceProvider,Eco.ObjectRepresentation.IObject sysViewStateCookie) {
			// Does nothing when there is no view model or it has been cleaned for free, so a
			// returned wrapper leaves the cookie untouched.
			if (this.LatestKnownViewModel!=null&&this.LatestKnownViewModel.ViewModel!=null&&!this.LatestKnownViewModel.ViewModel.IsCleanedForFree) this.LatestKnownViewModel.ViewModel.UpdateSysViewStateCookie(sysViewStateCookie);
		}
		
		private void ManageSysOpenAIChatSessionGenerate(Eco.ObjectRepresentation.IEcoServiceProvider serviceProvider,Eco.ObjectRepresentation.IObject ioSysOpenAIChatSession) {
			try{
				// Endpoint and key are read from the singleton; a missing singleton or property
				// throws, and the outer catch records that in LastStatus.
				var siobj=Eco.Services.EcoServiceHelper.GetOclService(serviceProvider).Evaluate("SysOpenAISingleton.oclSingleton").AsObject as Eco.ObjectRepresentation.IObject;
				var endpoint = (String)((Eco.ObjectRepresentation.IElement)siobj.Properties["EndPoint"]).AsObject;
				var key = (String)((Eco.ObjectRepresentation.IElement)siobj.Properties["Key"]).AsObject;
				var deploymentname = (String)((Eco.ObjectRepresentation.IElement)siobj.Properties["DeploymentName"]).AsObject;
	
				var maxtokens = (Int32)((Eco.ObjectRepresentation.IElement)ioSysOpenAIChatSession.Properties["MaxTokens"]).AsObject;
	
				var SysOpenAIMessages = ioSysOpenAIChatSession.Properties["SysOpenAIMessages"] as Eco.Framework.Impl.Frontside.ObjectListPropertyAdapter;
				
				// Temperature is optional: TryGetName and ?. leave it null when missing, and text
				// that float.TryParse rejects also leaves it null, while "0.7" gives 0.7f.
				var vtemperature =((Eco.ObjectRepresentation.IElement)ioSysOpenAIChatSession.Properties.TryGetName("Temperature"))?.AsObject;
				float? temperature=null;
				if (vtemperature!=null) {
					float v;
					if (float.TryParse(vtemperature.ToString(), out v)) temperature=v;
				}
				
				// A new client is created per Generate call from the singleton's endpoint and key.
				Azure.AI.OpenAI.OpenAIClient client = new Azure.AI.OpenAI.OpenAIClient(new Uri(endpoint), new Azure.AzureKeyCredential(key));
				
				var options=new Azure.AI.OpenAI.ChatCompletionsOptions();
				options.MaxTokens=maxtokens;
				options.Temperature=temperature;
				// Messages go in list order; "system", "assistant" or "assistent", and "user" map
				// to their roles, and any other role value is sent as a system message.
				foreach (Eco.ObjectRepresentation.IObjectInstance osysOpenAIMessages in SysOpenAIMessages) {
					var vchatrole=((Eco.ObjectRepresentation.IElement)osysOpenAIMessages.Properties["ChatRole"]).AsObject as Eco.ObjectRepresentation.DynamicEnumString;
					var vtext=(string)((Eco.ObjectRepresentation.IElement)osysOpenAIMessages.Properties["Text"]).AsObject;
					var chatrole=Azure.AI.OpenAI.ChatRole.System;
					if (vchatrole.Value == "system") options.Messages.Add(new Azure.AI.OpenAI.ChatRequestSystemMessage(vtext));
					else if (vchatrole.Value == "assistant" || vchatrole.Value == "assistent") options.Messages.Add(new Azure.AI.OpenAI.ChatRequestAssistantMessage(vtext));
					else if (vchatrole.Value == "user") options.Messages.Add(new Azure.AI.OpenAI.ChatRequestUserMessage(vtext));
					else options.Messages.Add(new Azure.AI.OpenAI.ChatRequestSystemMessage(vtext));
				}
	
				// The inner try keeps call failures apart from setup failures; both write the
				// exception message to LastStatus.
				try{
					// Synchronous call; Generate returns only after the completion arrives.
					var response=client.GetChatCompletions(options);
					
					// Only the first choice is used.
					string resultText=response.Value.Choices[0].Message.Content;
					
					// The reply is appended to the session as an assistant message, so the next
					// Generate sends it back as part of the history.
					Eco.ObjectRepresentation.IObject obj=SysOpenAIMessages.AddNew() as Eco.ObjectRepresentation.IObject;
					((Eco.ObjectRepresentation.IElement)obj.Properties["ChatRole"]).AsObject=new Eco.ObjectRepresentation.DynamicEnumString("assistant");
					((Eco.ObjectRepresentation.IElement)obj.Properties["Text"]).AsObject=resultText;
	
					((Eco.ObjectRepresentation.IElement)ioSysOpenAIChatSession.Properties["LastStatus"]).AsObject=response.Value.Choices[0].FinishReason?.ToString();
					((Eco.ObjectRepresentation.IElement)ioSysOpenAIChatSession.Properties["TotalTokens"]).AsObject=response.Value.Usage.TotalTokens;
					((Eco.ObjectRepresentation.IElement)ioSysOpenAIChatSession.Properties["PromptTokens"]).AsObject=response.Value.Usage.PromptTokens;
					((Eco.ObjectRepresentation.IElement)ioSysOpenAIChatSession.Properties["CompletionTokens"]).AsObject=response.Value.Usage.CompletionTokens;
				}catch(Exception e){
					((Eco.ObjectRepresentation.IElement)ioSysOpenAIChatSession.Properties["LastStatus"]).AsObject=e.Message;
				}
				
			}catch(Exception e){
				((Eco.ObjectRepresentation.IElement)ioSysOpenAIChatSession.Properties["LastStatus"]).AsObject=e.Message;
			}
		}
		
		private void ManageAllLiveUpdate(Eco.ObjectRepresentation.IEcoServiceProvider sp) {
			// Model bytes come either from the designer path in prototype mode or from the current
			// version of the application in the admin ecospace.
			AppCompleteGeneric.AppCompleteAdminEcoSpace _adminEcoSpace=null;
			byte[] modlr=null;
			if (TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPathInEffect) {
				modlr=TurnKeyEcoSpaceCreator.LoadModlrBytesForPrototypeWithMDrivenDesignerInPath();
			} else {
				_adminEcoSpace=AppCompleteGeneric.AppCompleteAdminEcoSpace.Borrow(false);
				try{
					// Picks the application whose DatabaseIdentity is 'A0'; with no such
					// application or no current version, modlr stays null and nothing is applied.
					var app=_adminEcoSpace.Ocl.Evaluate("ACApplication.allinstances->select(x|x.DatabaseIdentity='A0')->first").GetValue<AppCompleteGeneric.ACApplication>();
					if (app!=null&&app.CurrentVersion!=null) {
						modlr=app.CurrentVersion.ModlrFile;
					}
				} finally {
					// The admin ecospace is returned in finally, so a failing query still gives it
					// back.
					AppCompleteGeneric.AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(_adminEcoSpace);
				}
			}
			try{
				// No model bytes means there is nothing to update, and the call ends quietly.
				if (modlr!=null) {
					// Rebuilds an editable model layer from the bytes, using the temp folder for
					// working files.
					var mdllayeres=EcoSpaceGenericx.RunningModelEcoSpaceBase.GetModelLayerForACApplicationVersion(modlr,Path.GetTempPath(),AppCompleteGeneric.ServerMode.AdminWorker);
					try{
						bool alliswellContinueWithApply;
						// The flag comes back false when the changed model is not runnable;
						// nothing is then saved or submitted.
						ApplyChangesLiveUpdate(sp,mdllayeres,out alliswellContinueWithApply);
						
						if (alliswellContinueWithApply) {
							if (TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPathInEffect) {
								// The file extension picks the save format; both save paths signal
								// lost context to all streaming apps so open clients reload.
								if (Path.GetExtension(TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath).ToLower()==".ecomdl") {
									var ecomdlhandler=new Modlr.Logic.NoUI.EcoMdlHandlerBase(mdllayeres);
									ecomdlhandler.Save(TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath,()=>{StreamingApp.StreamingAppInstance.SignalLostContextToAll();},()=>{},true,true);
								} else {
									Modlr.Logic.ModlrFileHandler.SaveModlrFile((Eco.ModelLayer.EcoModelLayerSpace)mdllayeres,TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath,true,true,false,()=>{StreamingApp.StreamingAppInstance.SignalLostContextToAll();},()=>{});
								}
							} else {
								// Server mode saves to a temp file only to get the bytes, deletes
								// it, then submits them to slot "A0" with automated deploy.
								string tempModlrFile=Path.GetTempFileName();
								Modlr.Logic.ModlrFileHandler.SaveModlrFile((Eco.ModelLayer.EcoModelLayerSpace)mdllayeres,tempModlrFile,true,true,false,null,null);
								byte[] modlrBytes=File.ReadAllBytes(tempModlrFile);
								File.Delete(tempModlrFile);
								using HttpClient mdrivenserverhttpclient=GetMDrivenServerHttpClient();
								var submitArgs=new MDriven.WebApi.Client.SubmitNewModelArgs();
								submitArgs.Modlrcontent=modlrBytes;
								submitArgs.AppSlot="A0";
								submitArgs.AutomatedDeploy=true;
								var submitResult=MDriven.WebApi.Client.WEBAPIProxy.GenericSend(mdrivenserverhttpclient,"SubmitNewModel",submitArgs,typeof(MDriven.WebApi.Client.SubmitNewModelResult)) as MDriven.WebApi.Client.SubmitNewModelResult;
							}
						}
					} catch (Exception e) {
						// Any apply, save or submit failure is rethrown with a fixed prefix and
						// the original as inner exception.
						throw new Exception("LiveUpdate.Perform could not apply, save or submit the model.\r\n" + e.Message, e);
					}
				}
			}finally {
				AppCompleteGeneric.AppCompleteAdminEcoSpace.BorrowedReturnAndDestruct(_adminEcoSpace);
			}
		}
		
		private HttpClient GetMDrivenServerHttpClient() {
			// Creates a client, logs in with the configured server user, and hands it back only
			// after a successful login.
			HttpClient mdrivenserverhttpclient=new HttpClient();
			string webapiurl=AppCompleteGenericCommon.Common.GetMDrivenServerUrl()+"api/ServiceAdmin_WebApi/";
			mdrivenserverhttpclient.BaseAddress=new Uri(webapiurl);
			var m=new MDriven.WebApi.Client.Login_Args();
			m.User=TurnkeySettingFromFile.TurnKeySetting_MDrivenServerUser;
			m.Password=TurnkeySettingFromFile.TurnKeySetting_MDrivenServerPWD;
			var res=MDriven.WebApi.Client.WEBAPIProxy.GenericSend(mdrivenserverhttpclient,"Login",m,typeof(MDriven.WebApi.Client.Login_Result)) as MDriven.WebApi.Client.Login_Result;
			// Any login answer other than "ok" throws, so callers never get a client that is not
			// logged in.
			if (res.Result!="ok") throw new Exception("Login failed - check url and credentials");
			return mdrivenserverhttpclient;
		}
		
/// Apply instruction in livupdate instances to model layer
		private static void ApplyChangesLiveUpdate(Eco.ObjectRepresentation.IEcoServiceProvider sp,ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams mdllayeres,out bool alliswellContinueWithApply) {
			// Starts true; only the final model conversion can set it false.
			alliswellContinueWithApply=true;
			// Pending class changes are the instances whose Done is null; each one handled below
			// gets Done set, so it is not picked up again.
			var liveupdates=Eco.Services.EcoServiceHelper.GetOclService(sp).Evaluate("LiveUpdateClass.allinstances->select(x|x.Done.isnull)").AsObjectList;
			// Every pending instance touched in any of the four loops is collected here, so a
			// later validation error can be written to all of them.
			var liststoredForDbSavingLater=Eco.Services.EcoServiceHelper.GetVariableFactoryService(sp).CreateUntypedObjectList(false);
			foreach (Eco.ObjectRepresentation.IObjectInstance liveupdate in liveupdates) {
				liststoredForDbSavingLater.Add(liveupdate);
				string classname=liveupdate.Properties["ClassName"].GetValue<string>();
				string currentclassname=liveupdate.Properties["CurrentClassName"].GetValue<string>();
				string superclassname=liveupdate.Properties["SuperClassName"].GetValue<string>();
				bool isdelete=liveupdate.Properties["IsDelete"].GetValue<bool>();
				// Each lookup yields null when no class has that exact name.
				var currentClass=LookUpElementOnName(mdllayeres,"Class",classname).GetValue<Eco.ModelLayer.Class>();
				var wouldBeCurrentClass=LookUpElementOnName(mdllayeres,"Class",currentclassname).GetValue<Eco.ModelLayer.Class>();
				var superClass=LookUpElementOnName(mdllayeres,"Class",superclassname).GetValue<Eco.ModelLayer.Class>();
				// Existing ClassName plus IsDelete deletes it; CurrentClassName found while
				// ClassName is not renames or re-parents it; neither found with a non-empty
				// ClassName adds a new class.
				if (currentClass!=null&&isdelete) {
					((Eco.ObjectRepresentation.IObject)currentClass.AsIObject()).Delete();
					liveupdate.Properties["Result"].SetValue("Deleted " + currentClass.Name);
				} else if (wouldBeCurrentClass!=null&&currentClass==null) {
					liveupdate.Properties["Result"].SetValue("");
					if (!string.IsNullOrEmpty(classname)) {
						// The old runtime name is kept as a former name before the rename; for
						// example, renaming "Ord" to "Order" tags "Ord".
						wouldBeCurrentClass.SetTaggedValue("Eco.FormerNames",wouldBeCurrentClass.RuntimeName);
						wouldBeCurrentClass.Name=classname;
						liveupdate.Properties["Result"].SetValue("Renaming " + currentclassname + " to " + classname);
					}
					if (superClass!=null) {
						wouldBeCurrentClass.Superclass=superClass;
						liveupdate.Properties["Result"].SetValue(liveupdate.Properties["Result"].GetValue<string>() + " superclass set to " + superClass.Name);
					} else {
						// An empty ClassName with no superclass given means clearing the existing
						// superclass.
						if (string.IsNullOrEmpty(classname)&&wouldBeCurrentClass.Superclass!=null) {
							wouldBeCurrentClass.Superclass=null;
							liveupdate.Properties["Result"].SetValue("Removed superclass from " + wouldBeCurrentClass.Name);
						}
					}
					// Neither a rename nor a superclass change happened, so the result says
					// nothing was done.
					if (liveupdate.Properties["Result"].GetValue<string>()=="") liveupdate.Properties["Result"].SetValue("Unclear - nothing done");
				} else if (wouldBeCurrentClass==null&&currentClass==null&&!string.IsNullOrEmpty(classname)) {
					Eco.ModelLayer.Class cl=new Eco.ModelLayer.Class(mdllayeres);
					cl.Name=classname;
					// New classes go into the package with the most owned elements, leaving out
					// LiveUpdatePackage.
					Eco.ModelLayer.Package pa=mdllayeres.Ocl.Evaluate("Package.allinstances->reject(x|x.Name='LiveUpdatePackage')->orderby(x|x.OwnedElement->size)->last").GetValue<Eco.ModelLayer.Package>();
					cl.Package_=pa;
					string supersuper="";
					if (superClass!=null){
						cl.Superclass=superClass;
						supersuper=" superclass set to " + superClass.Name;
					}
					liveupdate.Properties["Result"].SetValue("Add class " + cl.Name + " to package " + pa.Name + supersuper);
				} else {
					liveupdate.Properties["Result"].SetValue("Unclear operation, nothing done");
				}
				// Set for every pending class change, including the ones reported as unclear.
				liveupdate.Properties["Done"].SetValue(DateTime.Now);
				
			}
			var liveAssociations=Eco.Services.EcoServiceHelper.GetOclService(sp).Evaluate("LiveUpdateAssociation.allinstances->select(x|x.Done.isnull)").AsObjectList;
			foreach (Eco.ObjectRepresentation.IObjectInstance liveAssociation in liveAssociations) {
				liststoredForDbSavingLater.Add(liveAssociation);
				string classname=liveAssociation.Properties["ClassName"].GetValue<string>();
				string classNameTarget=liveAssociation.Properties["ClassNameTarget"].GetValue<string>();
				string endNameTarget=liveAssociation.Properties["EndNameTargetEffective"].GetValue<string>();
				string endName=liveAssociation.Properties["EndNameEffective"].GetValue<string>();
				bool isMany=liveAssociation.Properties["IsMany"].GetValue<bool>();
				bool isManyTarget=liveAssociation.Properties["IsManyTarget"].GetValue<bool>();
				var cl=LookUpElementOnName(mdllayeres,"Class",classname).GetValue<Eco.ModelLayer.Class>();
				var clt=LookUpElementOnName(mdllayeres,"Class",classNameTarget).GetValue<Eco.ModelLayer.Class>();
				// When either class is missing, Done stays null and the request is tried again on
				// the next Perform.
				if (cl!=null&&clt!=null) {
					// The existence check looks for an end owned by the class whose other end has
					// the requested name, which matches the structure created below.
					var existAtEnd=Eco.Services.IOclServiceExtensions.Evaluate(mdllayeres.Ocl,(Eco.ObjectRepresentation.IEcoObject)cl,"self.AssociationEnd->select(x|x.OtherEnd.Name='"+endName+"')->first").GetValue<Eco.ModelLayer.AssociationEnd>();
					var existATtargetEnd=Eco.Services.IOclServiceExtensions.Evaluate(mdllayeres.Ocl,(Eco.ObjectRepresentation.IEcoObject)clt,"self.AssociationEnd->select(x|x.OtherEnd.Name='"+endNameTarget+"')->first").GetValue<Eco.ModelLayer.AssociationEnd>();
					if (existATtargetEnd==null && existAtEnd==null) {
						var ae=new Eco.ModelLayer.AssociationEnd(mdllayeres);
						ae.Name=endName;
						ae.Multiplicity=isMany?"0..*":"0..1";
						var ae1=new Eco.ModelLayer.AssociationEnd(mdllayeres);
						ae1.Name=endNameTarget;
						ae1.Multiplicity=isManyTarget?"0..*":"0..1";
						var a=new Eco.ModelLayer.Association(mdllayeres);
						a.AssociationEnd.Add(ae);
						a.AssociationEnd.Add(ae1);
						// cl owns ae1 whose other end is ae (named endName), and clt owns ae, so
						// the checks above find these ends on a later run.
						cl.AssociationEnd.Add(ae1);
						clt.AssociationEnd.Add(ae);
						// When both sides are single, ae1 is made composite.
						if (!isMany&&!isManyTarget) ae1.Aggregation=Eco.UmlRt.AggregationKind.Composite;
						Eco.ModelLayer.Package pa=mdllayeres.Ocl.Evaluate("Package.allinstances->reject(x|x.Name='LiveUpdatePackage')->orderby(x|x.OwnedElement->size)->last").GetValue<Eco.ModelLayer.Package>();
						a.Package_=pa;
						ae.IsNavigable=true;
						ae1.IsNavigable=true;
						// Both ends get the same auto-form tags: multi links embedded in the
						// document, single links as combo boxes.
						ae.SetTaggedValue("AutoFormMultiLink","EmbedInDocument");
						ae1.SetTaggedValue("AutoFormMultiLink","EmbedInDocument");
						ae.SetTaggedValue("AutoFormSingleLink","ComboBox");
						ae1.SetTaggedValue("AutoFormSingleLink","ComboBox");
						liveAssociation.Properties["Result"].SetValue("Added association "+cl.Name+"."+endName+"("+ae.Multiplicity+")" + " - "+clt.Name+"."+endNameTarget+"("+ae1.Multiplicity+")");
					} else {
						liveAssociation.Properties["Result"].SetValue("Unclear operation, nothing done");
					}
					liveAssociation.Properties["Done"].SetValue(DateTime.Now);
				}
			}
			var liveDrops=Eco.Services.EcoServiceHelper.GetOclService(sp).Evaluate("LiveUpdateDropMember.allinstances->select(x|x.Done.isnull)").AsObjectList;
			foreach (Eco.ObjectRepresentation.IObjectInstance liveDrop in liveDrops) {
				liststoredForDbSavingLater.Add(liveDrop);
				string classname=liveDrop.Properties["ClassName"].AsObject as string;
				string membername=liveDrop.Properties["MemberName"].AsObject as string;
				// When the class is missing, Done stays null and the drop is retried later.
				var cl=mdllayeres.Ocl.Evaluate("Class.allinstances->select(x|x.Name='"+classname+"')->first").GetValue<Eco.ModelLayer.Class>();
				if (cl!=null) {
					// An attribute of that name is deleted first; otherwise an end whose other end
					// has that name leads to deleting its whole association.
					var attr=Eco.Services.IOclServiceExtensions.Evaluate(mdllayeres.Ocl,(Eco.ObjectRepresentation.IEcoObject)cl,"self.AllFeatures->select(x|x.Name='"+membername+"')->first").GetValue<Eco.ModelLayer.Attribute>();
					if (attr!=null) {
						((Eco.ObjectRepresentation.IObject)attr.AsIObject()).Delete();
						liveDrop.Properties["Result"].SetValue("Delete attribute "+cl.Name+"."+membername);
					} else {
						var ae=Eco.Services.IOclServiceExtensions.Evaluate(mdllayeres.Ocl,(Eco.ObjectRepresentation.IEcoObject)cl,"self.AssociationEnd->select(x|x.OtherEnd.Name='"+membername+"')->first").GetValue<Eco.ModelLayer.AssociationEnd>();
						if (ae!=null) {
							((Eco.ObjectRepresentation.IObject)ae.Association.AsIObject()).Delete();
							liveDrop.Properties["Result"].SetValue("Deleted association "+cl.Name+"."+membername);
						}
					}
					// Done is set even when neither an attribute nor an association matched, and
					// then no Result is written.
					liveDrop.Properties["Done"].SetValue(DateTime.Now);
				}
			}
			var liveAttributes=Eco.Services.EcoServiceHelper.GetOclService(sp).Evaluate("LiveUpdateAttribute.allinstances->select(x|x.Done.isnull)").AsObjectList;
			foreach (Eco.ObjectRepresentation.IObjectInstance liveAttribute in liveAttributes) {
				liststoredForDbSavingLater.Add(liveAttribute);
				string classname=liveAttribute.Properties["ClassName"].AsObject as string;
				string attributename=liveAttribute.Properties["AttributeName"].AsObject as string;
				string attributetype=liveAttribute.Properties["AttributeType"].AsObject as string;
				var cl=mdllayeres.Ocl.Evaluate("Class.allinstances->select(x|x.Name='"+classname+"')->first").GetValue<Eco.ModelLayer.Class>();
				var dt=mdllayeres.Ocl.Evaluate("Datatype.allinstances->select(x|x.Name='"+attributetype+"')->first").GetValue<Eco.ModelLayer.Datatype>();
				// A missing datatype is created only for names in this fixed list; "Decimal", for
				// example, stays null and the request is reported unclear.
				if (!string.IsNullOrEmpty(attributetype)&&dt==null&&("Image,Blob,Double,Integer,String,DateTime,Boolean,Text").Split(',').Contains(attributetype)) {
					dt=new Eco.ModelLayer.Datatype(mdllayeres);
					dt.Name=attributetype;
				}
				// When the class is missing, Done stays null and the request is retried later.
				if (cl!=null) {
					var attr=Eco.Services.IOclServiceExtensions.Evaluate(mdllayeres.Ocl,(Eco.ObjectRepresentation.IEcoObject)cl,"self.AllFeatures->select(x|x.Name='"+attributename+"')->first").GetValue<Eco.ModelLayer.Attribute>();
					if (dt!=null&&attr==null&&!string.IsNullOrEmpty(attributename)) {
						Eco.ModelLayer.Attribute a=new Eco.ModelLayer.Attribute(mdllayeres);
						a.Name=attributename;
						a.Type=dt;
						// Every added attribute except Boolean allows null.
						if (dt.Name!="Boolean") a.SetTaggedValue("Eco.AllowNULL","true");
						cl.Feature.Add(a);
						liveAttribute.Properties["Result"].SetValue("Add attribute "+cl.Name+"."+attributename+":"+dt.Name);
					} else {
						liveAttribute.Properties["Result"].SetValue("Unclear operation, nothing done");
					}
					liveAttribute.Properties["Done"].SetValue(DateTime.Now);
				}
			}
			// Results and Done stamps are saved before validation, so they are stored even when
			// the model turns out invalid.
			Eco.ViewModel.Runtime.ViewModel.TransactionSafeSave(sp,Eco.Services.EcoServiceHelper.GetDirtyListService(sp).AllDirtyObjects(),()=>{});
			string errormesssage="";
			var sc2umlrt=new Eco.ModelLayer.ModelLayerToUmlRt();
			try{
				// Converting the model to a type system serves as validation; a non-runnable
				// result or an exception blocks the apply.
				Eco.UmlRt.IEcoTypeSystem ssp=sc2umlrt.ConvertModel(mdllayeres,mdllayeres.GetEcoService<Eco.ModelLayer.TypeDictionary>(),"");
				if (!ssp.IsRunnable) {
					errormesssage=ssp.NonRunnableReason;
					alliswellContinueWithApply=false;
				}
			} catch (Exception e) {
				alliswellContinueWithApply=false;
				errormesssage=e.Message;
			}
			if (!string.IsNullOrEmpty(errormesssage)) {
				// On an error every processed instance gets the same message as its Result,
				// replacing the earlier per-item text, and is saved again.
				foreach (Eco.ObjectRepresentation.IObjectInstance liveupdate in liststoredForDbSavingLater) {
					liveupdate.Properties["Result"].SetValue(errormesssage);
				}
				Eco.ViewModel.Runtime.ViewModel.TransactionSafeSave(sp,Eco.Services.EcoServiceHelper.GetDirtyListService(sp).AllDirtyObjects(),()=>{});
			}else{
				// On success, auto forms are generated first so the spans looked up below exist.
				Eco.Modlr.ModelEditor.NoUI.ViewModelBasedAutoForms.CreateAutoFormsAndActions(mdllayeres);
				var livevmattribute=LookUpElementOnName(mdllayeres,"Span","LiveUpdateAddAttribute").GetValue<ModlrDiagrams.Span>();
				var livevmassociation=LookUpElementOnName(mdllayeres,"Span","LiveUpdateAddAssociation").GetValue<ModlrDiagrams.Span>();
				var livevmdelmember=LookUpElementOnName(mdllayeres,"Span","LiveUpdateDeleteMember").GetValue<ModlrDiagrams.Span>();
				var menuGroupDBAdmin=LookUpElementOnName(mdllayeres,"MenuGroup","AutoForms").GetValue<ModlrDiagrams.MenuGroup>();
				// Both menu groups are created when missing.
				if (menuGroupDBAdmin==null) menuGroupDBAdmin=new ModlrDiagrams.MenuGroup(mdllayeres){Name="AutoForms"};
				var menuGroup=LookUpElementOnName(mdllayeres,"MenuGroup","LiveUpdate").GetValue<ModlrDiagrams.MenuGroup>();
				if (menuGroup==null) menuGroup=new ModlrDiagrams.MenuGroup(mdllayeres){Name="LiveUpdate"};
				// Auto-form view models are the spans tagged 'AutoForm'.
				var autoformviewmodels=mdllayeres.Ocl.Evaluate("Span.allinstances->select(x|x.TaggedValue->exists(y|y.Tag='AutoForm'))").GetAsIList<ModlrDiagrams.Span>();
				foreach (var autoformviewmodel in autoformviewmodels) {
					// Only forms with a root object get the three actions; each creates a
					// LiveUpdate object preset with the form's class name, and modal OK saves it
					// and calls LiveUpdate.Perform, which leads back into ManageAllLiveUpdate.
					if (autoformviewmodel.RequiresRootObject) {
						//Add attribute
						ModlrDiagrams.ContextAction attrAction=new ModlrDiagrams.ContextAction(mdllayeres){
							MenuGroup=menuGroup,
							DividerGroupTag="LiveUpdate",
							ViewModelContext=autoformviewmodel,OnlyInThis=autoformviewmodel,Name="AddAttribute",
							BringUpViewModel=livevmattribute,
							ViewModelRootObjectExpression="let aa=LiveUpdateAttribute.Create in (aa.ClassName:='"+autoformviewmodel.Class.Name+"';aa)",
							ViewModelIsModal=true,
							ViewModelModalOkEnableExpression="not (vCurrent_LiveUpdateAddAttribute.AttributeName->isnullorempty or vCurrent_LiveUpdateAddAttribute.AttributeType->isnullorempty)",
							ViewModelExecuteExpressionAfterModalOk="selfVM.Save;LiveUpdate.Perform",
							SaveBeforeNavigate=true,AutoSave=true
						};
						// OK is enabled only once a target class name is filled in.
						ModlrDiagrams.ContextAction assocAction=new ModlrDiagrams.ContextAction(mdllayeres){
							MenuGroup=menuGroup,
							DividerGroupTag="LiveUpdate",
							ViewModelContext=autoformviewmodel,OnlyInThis=autoformviewmodel,Name="AddAssociation",
							BringUpViewModel=livevmassociation,
							ViewModelRootObjectExpression="let aa=LiveUpdateAssociation.Create in (aa.ClassName:='"+autoformviewmodel.Class.Name+"';aa)",
							ViewModelIsModal=true,
							ViewModelModalOkEnableExpression="not vCurrent_LiveUpdateAddAssociation.ClassNameTarget->isnullorempty",
							ViewModelExecuteExpressionAfterModalOk="selfVM.Save;LiveUpdate.Perform",
							SaveBeforeNavigate=true,AutoSave=true
						};
						// OK is enabled only once a member name is filled in.
						ModlrDiagrams.ContextAction delAction=new ModlrDiagrams.ContextAction(mdllayeres){
							MenuGroup=menuGroup,
							DividerGroupTag="LiveUpdate",
							ViewModelContext=autoformviewmodel,OnlyInThis=autoformviewmodel,Name="DeleteAttributeOrAssociation",
							BringUpViewModel=livevmdelmember,
							ViewModelRootObjectExpression="let aa=LiveUpdateDropMember.Create in (aa.ClassName:='"+autoformviewmodel.Class.Name+"';aa)",
							ViewModelIsModal=true,
							ViewModelModalOkEnableExpression="not vCurrent_LiveUpdateDeleteMember.MemberName->isnullorempty",
							ViewModelExecuteExpressionAfterModalOk="selfVM.Save;LiveUpdate.Perform",
							SaveBeforeNavigate=true,AutoSave=true
						};
						// Tags each new action as auto-form content unless it is only a template.
						attrAction.SetAutoFormTagIfAutoFormAndNotjustTemplate(true);
						assocAction.SetAutoFormTagIfAutoFormAndNotjustTemplate(true);
						delAction.SetAutoFormTagIfAutoFormAndNotjustTemplate(true);
					}
				}
				var livevmclass=LookUpElementOnName(mdllayeres,"Span","LiveUpdateClass").GetValue<ModlrDiagrams.Span>();
				// The global class action is added only if the LiveUpdateClass view model exists
				// in the model.
				if (livevmclass!=null) {
					ModlrDiagrams.GlobalAction classAction=new ModlrDiagrams.GlobalAction(mdllayeres){
						MenuGroup=menuGroupDBAdmin,
						DividerGroupTag="LiveUpdate",
						Name="AddChangeOrRemoveClass",
						BringUpViewModel=livevmclass,
						ViewModelRootObjectExpression="LiveUpdateClass.Create"
					};
					classAction.SetAutoFormTagIfAutoFormAndNotjustTemplate(true);
				}
			}
		}
		private static Eco.ObjectRepresentation.IElement LookUpElementOnName(ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams mdllayeres,string typeToLookIn,string value) {
			// Builds an OCL select on the exact Name and takes the first match; the element's
			// value is null when nothing matches.
			return mdllayeres.Ocl.Evaluate(typeToLookIn + ".allinstances->select(x|x.Name='"+value+"')->first");
		}
		
		
		private Eco.ObjectRepresentation.IElement HandleQRAndBarcode(bool QRnotBarcode,Eco.ObjectRepresentation.IEcoServiceProvider sp,Eco.ObjectRepresentation.IModifiableVariableList variableList,out bool wasok) {
			// Result stays null and wasok false until the PNG has been produced.
			Eco.ObjectRepresentation.IElement result=null;
			wasok=false;
			try{
				string textvalue=((Eco.ObjectRepresentation.IExternalVariableList)variableList)["value"].Element.GetValue<string>();
				ZXing.BarcodeFormat barcodeformat;ZXing.Common.EncodingOptions encodeOptions;
				// QR uses QR options and barcodes use EAN-13 with GS1 format; both take height and
				// width from the call and a margin of 2.
				if (QRnotBarcode) {
					barcodeformat=ZXing.BarcodeFormat.QR_CODE;
					encodeOptions=new ZXing.QrCode.QrCodeEncodingOptions{
						Height = ((Eco.ObjectRepresentation.IExternalVariableList)variableList)["height"].Element.GetValue<int>(),
						Width = ((Eco.ObjectRepresentation.IExternalVariableList)variableList)["width"].Element.GetValue<int>(),
						Margin = 2
					};
				} else {
					barcodeformat=ZXing.BarcodeFormat.EAN_13;
					encodeOptions=new ZXing.Common.EncodingOptions{
						PureBarcode=false,
						GS1Format=true,
						Height = ((Eco.ObjectRepresentation.IExternalVariableList)variableList)["height"].Element.GetValue<int>(),
						Width = ((Eco.ObjectRepresentation.IExternalVariableList)variableList)["width"].Element.GetValue<int>(),
						Margin = 2
					};
				}
				var writer = new ZXing.BarcodeWriterPixelData 
				{ 
					Format = barcodeformat,
					Options = encodeOptions
				};
				// The writer yields raw pixel data, which is then wrapped into a bitmap and
				// encoded as PNG.
				ZXing.Rendering.PixelData bitmap = writer.Write(textvalue);
				using (System.IO.MemoryStream memStream = new System.IO.MemoryStream()) {
					using var skbitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(bitmap.Width, bitmap.Height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Unpremul));
					// Copies the whole pixel byte array into the bitmap buffer, which is declared
					// as four-byte BGRA pixels of the same width and height.
					System.Runtime.InteropServices.Marshal.Copy(bitmap.Pixels, 0, skbitmap.GetPixels(), bitmap.Pixels.Length);
					// PNG is lossless; the 100 quality value is passed to the encoder as given.
					skbitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).SaveTo(memStream);
					result=Eco.Services.EcoServiceHelper.GetVariableFactoryService(sp).CreateConstant(memStream.ToArray());
					wasok=true;
				}
			} catch (Exception e) {
				// Any failure, such as a missing variable or a value EAN-13 rejects, is rethrown
				// with the expected signature and the cause as inner exception.
				if (QRnotBarcode) throw new Exception("QRImage expects this signature QRImage(width:int,height:int,value:string):byte[]",e);
				else throw new Exception("BarcodeImage expects this signature BarcodeImage(width:int,height:int,value:string):byte[]",e);
			}
			return result;
		}
		
/// Instance is casted in to the function as a non-ecospace dependent interface - TurnKeyInterfaces
		public static object PortalAPIFunction(Eco.Handles.DefaultEcoSpace es,string function,System.Collections.Generic.Dictionary<string,object> parameters) {
			try{
				// Delegates to the portal's SysSingleton when it implements the portal API
				// interface.
				var iSysSingleton=es.Ocl.Evaluate("SysSingleton.oclSingleton");
				if (iSysSingleton.AsObject!=null&&iSysSingleton.AsObject is TurnkeyInterfaces.ITurnkeyPortalApiCall) {
					return (iSysSingleton.AsObject as TurnkeyInterfaces.ITurnkeyPortalApiCall).PortalAPIFunction(es,function,parameters);
				}
			} catch(Exception e) {
				// Evaluation or delegation errors are rethrown with this message and the original
				// message appended.
				throw new Exception("Expected that portals SysSingleton implements ITurnkeyPortalApiCall.\r\n But not found." + e.Message);
			}
			// Reached when there is no singleton or it does not implement the interface; a fixed
			// XML snippet is returned instead of throwing.
			return "<root info='issue with ITurnkeyPortalApiCall' />";
		}
	}
}
