/*
 * Serves view models as a REST API: each request applies its query parameters as OCL variables,
 * runs a view model and returns it as JSON. InternalGet builds the view model by name and executes
 * its action columns, while GenericPost submits a form-bound offline view model through DoSubmit.
 * Both run their work inside the EcoSpace's async support service and wait for it to finish. Both
 * first add CORS headers when the model's static TK_WebCors.GetAllowOrigin approves the origin,
 * caching each verdict in static state shared by all instances. Both refuse view models without
 * RestAllowed, and both let the view model override the reply through vReturnStatusCode or
 * vReturnMessage.
 */
namespace StreamingAppGenericAPIAndControllers {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Security.Claims;
	using Eco.Handles;
	using Eco.ModelLayer;
	using Eco.MVC;
	using Eco.ObjectRepresentation;
	using Eco.Services;
	using Eco.Subscription;
	using Eco.UmlRt;
	using Eco.ViewModel.Runtime;
	using Microsoft.AspNetCore.Mvc;
	using Microsoft.Extensions.Caching.Memory;
	using Microsoft.Extensions.Primitives;
	using Newtonsoft.Json;

	public class TurnkeyRestControllerBase : TurnkeyController_Base {
		//By having a base controller that has no interface, but still is a controller
		//this base class will not be initiated with AutoActivation, but the Derived controller will be

		private static bool _weCannotBeSureThatAnyoneHasInitiatedViewModelsAndSinceThisCallMayBeAPostThatUseModelBindWeMustDoItOurSelvesEarlierThanUsual = true;
		/// <summary>
		/// GetAllowOrigin verdict per lower-cased origin; the dictionary is also the lock object
		/// for every read and write of the cache and its creation time.
		/// </summary>
		private static Dictionary<string, bool> _CorsAllowOriginDictionary = new Dictionary<string, bool>();
		/// <summary>
		/// Time the cache was last cleared; the default value is far in the past, so the first
		/// origin check clears the cache and stamps the time.
		/// </summary>
		private static DateTime _CorsAllowOriginDictionaryCreateTime = default(DateTime);
		/// <summary>
		/// Set by the first CheckCorsHeaders call; together with the next flag it lets later calls
		/// return at once.
		/// </summary>
		private static bool _CorsAllowOriginModelIsChecked = false;
		/// <summary>
		/// Set when TK_WebCors exists but has no GetAllowOrigin of the static bool(string) shape,
		/// and reset to false when the shape matches.
		/// </summary>
		private static bool _CorsAllowOriginModelIsCheckedAndNOTIsEquipped = false;

		public TurnkeyRestControllerBase(IMemoryCache memoryCache)
			: base(memoryCache) {
			// Only the first constructed instance borrows and returns an EcoSpace, so the model is
			// resolved before a POST's model binding needs it; the flag is cleared before
			// borrowing.
			if(_weCannotBeSureThatAnyoneHasInitiatedViewModelsAndSinceThisCallMayBeAPostThatUseModelBindWeMustDoItOurSelvesEarlierThanUsual) {
				_weCannotBeSureThatAnyoneHasInitiatedViewModelsAndSinceThisCallMayBeAPostThatUseModelBindWeMustDoItOurSelvesEarlierThanUsual = false;
				var neededOnetimeOnlyForModelResolve = EcoSpaceProvider.BorrowEcoSpace(GetEcoSpaceRequestInfo());
				EcoSpaceProvider.ReturnEcoSpace(neededOnetimeOnlyForModelResolve);
			}
		}

		protected override EcoSpaceRequestInfo GetEcoSpaceRequestInfo() {
			// Every request uses this fixed database id and an empty user and session; only the
			// remote IP comes from the request.
			var databaseId = "A0";
			return new TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceRequestInfo() {databaseID = databaseId, UserName = "", SessionID = "", RemoteIP = RemoteIPDetails};
		}

		protected override void AfterEcoSpaceEnsured() {
			//if the request is HTTP or Header auth without using identity
			if(HttpContext.User.Identities.Last().IsAuthenticated == false) {
				HeaderBasedAuthentication.CheckBasicAuthForRest(Request.HttpContext, EcoSpace);
			}

			base.AfterEcoSpaceEnsured();
		}

		/// <summary>
		/// Plain GET runs in MainList mode; any other mode passed to InternalGet is reported to the
		/// view model as Head.
		/// </summary>
		public virtual ActionResult Get(string command, string id) {
			return (InternalGet(command, id, DisplayModeEnum.MainList));
		}

		protected virtual ActionResult InternalGet(string command, string id, DisplayModeEnum displayMode) {
			var vars = FindAdditionalRequestParamsAndTreatAsVars();
			// A missing or empty id becomes the "$null$" marker before the variables are saved to
			// session state.
			if(string.IsNullOrEmpty(id)) id = "$null$";
			SaveVariablesToSessionState(command, id, vars);

			if(displayMode == DisplayModeEnum.MainList) {
				vars.AddConstant("vRestVerb", "Get");
			}
			else {
				vars.AddConstant("vRestVerb", "Head");
			}

			ActionResult result = null;

			IAsyncSupportService asyncSupport = EcoServiceHelper.GetAsyncSupportService(EcoSpace);
			// The work runs through the async support service and this thread waits, so result is
			// assigned before it is returned.
			asyncSupport.PerformTaskAsyncWaitUntilFinished(() => {
				try {
					// CORS headers are added before the preflight test, so an OPTIONS reply
					// carries them with an empty body.
					CheckCorsHeaders();
					if(IsCorsPreflight()) {
						result = Content("");
						return;
					}

					var onlinevm = CreateVMClassFromName(command, id);

					// No view model for the command and id is answered with 401 before RestAllowed
					// is checked.
					if(onlinevm != null) {
						if(displayMode == DisplayModeEnum.MainList) {
							onlinevm.ViewModelClass.ViewModel.DisplayMode = DisplayModeEnum.MainList;
						}
						else {
							onlinevm.ViewModelClass.ViewModel.DisplayMode = DisplayModeEnum.ClearFilters;
						}

						// A view model without RestAllowed gets a plain text reply with the
						// default 200 status, not an error code.
						if(!CheckRestAllowed(onlinevm)) {
							result = Content($"Must set RestAllowed on VM {command}");
							return;
						}

						// Variables are applied after the display mode is set and before actions
						// run, so the actions see them.
						foreach(var x in vars) {
							onlinevm.ViewModelClass.ViewModel.SetOclVariableValueFromName(x.Name, x.Element);
						}

						// Each action column whose CanExecuteAction passes is executed once, in
						// column order, with no subscriber attached.
						foreach(var column in onlinevm.ViewModelClass.Columns) {
							if(column.IsAction) {
								if(column.ViewModel.CanExecuteAction(column.ViewModelClass.RuntimeName, column.RuntimeName, new SubscriberPair((ISubscriber)null, (ISubscriber)null)))
									column.ViewModel.ExecuteAction(column.ViewModelClass.RuntimeName, column.RuntimeName);
							}
						}

						// A status override replaces the JSON body entirely.
						var statusResult = CheckOnStatusCodeToReturnAndReturnOverride(onlinevm);
						if(statusResult != null) {
							result = statusResult;
							return;
						}

						result = GetJsonFromVm(onlinevm);
						return;
					}
					else {
						result = StatusCode(401, "Access denied");
						return;
					}
				}
				finally {
				}
			});
			return result;
		}

		bool IsCorsPreflight() {
			if(HttpContext.Request.Method == "OPTIONS")
				return true;
			return false;
		}

		void CheckCorsHeaders() {
			//we only need to do this once after app start, unless the viewmodel is chanegd.
			//a bunch of checks, to avoid calling ocl expressior,
			//thus we dont have to check for model every time;
			// a 2nd check inside dictionary lock if no-one was ahead

			if(_CorsAllowOriginModelIsChecked && _CorsAllowOriginModelIsCheckedAndNOTIsEquipped)
				return;
			// When the model has no TK_WebCors class, the not-equipped flag stays false, so this
			// class lookup repeats on the next request and no headers are added.
			_CorsAllowOriginModelIsChecked = true;

			if(EcoSpace.TypeSystem.AllClasses.GetItemByName("TK_WebCors") is not IClass tk_weclass)
				return;
			//boolean GetAllowOrigin(string vorigin)
			if(Request.Headers.TryGetValue("Origin", out var origin)) {
				// Origins are lower-cased, so cache keys and the echoed origin match whatever case
				// the client sent.
				var cleanOrigin = origin.ToString().ToLower();

				var addCorsAllowOrigin = false;
				var checkMe = false;
				lock(_CorsAllowOriginDictionary) {
					// Clear the dictionary every 10 minutes to allow for model changes and dynamic IP addresses, by trying to TryGetValue on next _CorsAllowOriginDictionary
					if(DateTime.Now.Subtract(_CorsAllowOriginDictionaryCreateTime).TotalMinutes > 10) {
						_CorsAllowOriginDictionary.Clear();
						_CorsAllowOriginDictionaryCreateTime = DateTime.Now;
					}

               // On a hit, TryGetValue supplies the cached verdict and the model call is skipped;
               // on a miss it sets addCorsAllowOrigin to false.
               if(_CorsAllowOriginDictionary.TryGetValue(cleanOrigin, out addCorsAllowOrigin))
                  checkMe = true;
               else
						checkMe = false;
				}

				// The model is evaluated outside the lock; the ContainsKey check below keeps the
				// first verdict stored for an origin.
				if(!checkMe) {
					try {
						//interface must be strong, no magic, never trust user input (or magic), must be complete with static and parameterized
						//if we trust the model and dont check this well for security, all sorts of access violations would appear...
						//clean code (again no magick) domainservices really cleans code

						if(tk_weclass.AllMethods.GetItemByName("GetAllowOrigin") is not IMethod gao
							|| gao.OwnerScope != ScopeKind.Static
							|| gao.ReturnType == null
							|| gao.ReturnType.ObjectType != typeof(bool)
							|| gao.Parameters.Count != 1
							|| gao.Parameters[0].Type.ObjectType != typeof(string)) {
							// Any mismatch in scope, bool return type or single string parameter
							// marks the model as not equipped, so later calls return at the top.
							_CorsAllowOriginModelIsCheckedAndNOTIsEquipped = true;
							return;
						}

						_CorsAllowOriginModelIsCheckedAndNOTIsEquipped = false;
						// The origin is passed as the OCL variable vOrigin and the result is read
						// back as a bool.
						addCorsAllowOrigin = EcoSpace.ActionLanguage.Evaluate("TK_WebCors.GetAllowOrigin(vOrigin)",
							EcoSpace.VariableFactory.CreateVariableList("vOrigin", cleanOrigin)).GetValue<bool>();

						lock(_CorsAllowOriginDictionary) {
							if(!_CorsAllowOriginDictionary.ContainsKey(cleanOrigin))
								_CorsAllowOriginDictionary.Add(cleanOrigin, addCorsAllowOrigin);
						}
					}
					catch(Exception ex) {
						// Failures are logged and swallowed; addCorsAllowOrigin is still false
						// from the cache miss, so no headers are added.
						AppCompleteGenericCommon.Common.CentralLogging(
							"CheckCorsHeaders - check model pattern static TK_WebCors.GetAllowOrigin(vOrigin):string",
							ex);
					}
				}

				if(addCorsAllowOrigin) {
					AddCorsHeaders(cleanOrigin);
				}
			}
		}

		/// <summary>
		/// Echoes the exact origin, allows credentials, the authorization header and POST and GET,
		/// and sends Vary: Origin because the reply differs per origin.
		/// </summary>
		void AddCorsHeaders(string cleanorg) {
			if(string.IsNullOrEmpty(cleanorg)) return;
			Response.Headers.Add("Access-Control-Allow-Origin", cleanorg);
			Response.Headers.Add("Access-Control-Allow-Credentials", "true");
			Response.Headers.Add("Access-Control-Allow-Headers", "authorization");
			Response.Headers.Add("Access-Control-Allow-Methods", "POST, GET");

			Response.Headers.Add("Vary", "Origin");
		}

		/// <summary>
		/// Access needs a RestAllowed tagged value equal to "true", ignoring case; a null view
		/// model or a missing tag denies.
		/// </summary>
		bool CheckRestAllowed(VMClass vm) {
			if(vm != null) {
				var tv = vm.ViewModelClass.TaggedValues.GetItemByTag(EcoTaggedValues.RestAllowed.Tag);
				if(tv != null && tv.Value.ToLower() == "true")
					return true;
			}

			return false;
		}

		/// <summary>
		/// A RawJSon member that is a native attribute is returned verbatim; without one, the view
		/// model is flattened into dictionaries and serialized as indented JSON with no type names.
		/// </summary>
		ActionResult GetJsonFromVm(VMClass onlinevm) {
			if(!onlinevm.TryGetValue("RawJSon", out var rawJsonMember)) {
				var vm = ReduceToOnlyDictionary(onlinevm);
				var jsonString = JsonConvert.SerializeObject(vm, Formatting.Indented,
					new JsonSerializerSettings {TypeNameHandling = TypeNameHandling.None, TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple});
				return Content(jsonString);
			}
			else {
				if(rawJsonMember is VMNativeTypeAttribute) {
					return Content(((VMNativeTypeAttribute)rawJsonMember).Value.ToString());
				}
			}

			// Reached only when RawJSon exists but is some other member kind.
			throw new Exception("Attibute RawJSon found, but not a VMNativeTypeAttribute.");
		}

		/// <summary>
		/// Recursively maps a view model to name-to-value dictionaries: many-associations become
		/// lists of child dictionaries, single associations become nested dictionaries, and native
		/// attributes become values; other member kinds are dropped.
		/// </summary>
		Dictionary<string, object> ReduceToOnlyDictionary(VMClass onlinevm) {
			Dictionary<string, object> d = new Dictionary<string, object>();

			foreach(KeyValuePair<string, VMAbstractMember> metaElement in onlinevm.AsDictionary) {
				if(metaElement.Value is VMManyAssociation) {
					List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
					// The list is added before it is filled, so an empty association serializes as
					// [].
					d.Add(metaElement.Key, list);
					foreach(VMClass obj in (VMManyAssociation)metaElement.Value) {
						list.Add(ReduceToOnlyDictionary(obj));
					}
				}
				else if(metaElement.Value is VMSingleAssociation) {
					var assVal = ((VMSingleAssociation)metaElement.Value).Value;
					if(assVal != null) {
						// A null single association, or one whose class is IsAdmin, is left out
						// instead of written as null.
						if(!assVal.ViewModelClass.IsAdmin) {
							d.Add(metaElement.Key, ReduceToOnlyDictionary(assVal));
						}
					}
				}
				else if(metaElement.Value is VMNativeTypeAttribute) {
					// vSelected and vCurrent are skipped, as are attributes holding a domain
					// object, so only plain values reach the serializer.
					if(metaElement.Key == "vSelected" || metaElement.Key == "vCurrent")
						continue;
					if(!(((VMNativeTypeAttribute)metaElement.Value).Value is IEcoObject))
						d.Add(metaElement.Key, ((VMNativeTypeAttribute)metaElement.Value).Value);
				}
			}

			return d;
		}

		/// <summary>
		/// Accepts all four write verbs and submits in NewBaobabForm mode with vRestVerb "Post";
		/// the body limit is 100 * 1024 * 1024 = 104857600 bytes.
		/// </summary>
		[HttpPost]
		[HttpPut]
		[HttpDelete]
		[HttpPatch]
		[RequestSizeLimit(100 * 1024 * 1024)] //just a few larger files to the server than default 30MB, until we figuered out the real problem
		public ActionResult Post([ModelBinder(typeof(FormDataToVMClassBinder))] VMClass offlinevm, string command,
			string id) {
			return GenericPost(offlinevm, command, id, "Post", DisplayModeEnum.NewBaobabForm);
		}

		[HttpPut]
		public ActionResult Put([ModelBinder(typeof(FormDataToVMClassBinder))] VMClass offlinevm, string command,
			string id) {
			// Put submits in EditBaobabForm mode.
			return GenericPost(offlinevm, command, id, "Put", DisplayModeEnum.EditBaobabForm);
		}

		[HttpDelete]
		public ActionResult Delete([ModelBinder(typeof(FormDataToVMClassBinder))] VMClass offlinevm, string command,
			string id) {
			// Delete submits in SelectingForm mode.
			return GenericPost(offlinevm, command, id, "Delete", DisplayModeEnum.SelectingForm);
		}

		[HttpPatch]
		public ActionResult Patch([ModelBinder(typeof(FormDataToVMClassBinder))] VMClass offlinevm, string command,
			string id) {
			// Patch submits in EditBaobabFormNoConstraintCheck mode.
			return GenericPost(offlinevm, command, id, "Patch", DisplayModeEnum.EditBaobabFormNoConstraintCheck);
		}

		/// <summary>
		/// Shared write path: saves the variables, handles CORS and preflight, checks RestAllowed
		/// on the bound view model, submits it through DoSubmit, then returns an override status or
		/// the JSON.
		/// </summary>
		internal ActionResult GenericPost(VMClass offlinevm, string command, string id, string restVerb,
			DisplayModeEnum displayMode) {
			try {
				var asyncSupport = EcoServiceHelper.GetAsyncSupportService(EcoSpace);

				ActionResult result = null;

				asyncSupport.PerformTaskAsyncWaitUntilFinished(() => {
					try {
						//dont forget to add basecontroller's variables
						var vars = FindAdditionalRequestParamsAndTreatAsVars();
						// Here vRestVerb is added before the variables are saved, and an empty id
						// is passed on unchanged.
						vars.AddConstant("vRestVerb", restVerb);
						SaveVariablesToSessionState(command, id, vars);

						CheckCorsHeaders();
						if(IsCorsPreflight()) {
							result = Content("");
							return;
						}

						// RestAllowed is checked on the offline view model before DoSubmit applies
						// anything.
						if(!CheckRestAllowed(offlinevm)) {
							result = Content($"Must set RestAllowed on VM {command}");
							return;
						}

						var onlinevm = DoSubmit(offlinevm, true, displayMode);

						var statusResult = CheckOnStatusCodeToReturnAndReturnOverride(onlinevm);
						if(statusResult != null) {
							result = statusResult;
							return;
						}

						result = GetJsonFromVm(onlinevm);
						return;
					}
					finally {
					}
				});
				return result;
			}
			catch(Exception ex) {
				// Any exception from the submit is returned as content prefixed with "error:" and
				// a server error status.
				return StatusCode(500, "error:" + ex.Message);
			}
		}

		/// <summary>
		/// vReturnStatusCode is parsed case-insensitively as an HttpStatusCode name or number, and
		/// vReturnMessage becomes the body. For example, "notfound" with no message gives 404 with
		/// an empty body, and a message alone gives 200 with that message. An empty or unparsable
		/// code is ignored, and null is returned when neither variable yields anything.
		/// </summary>
		ObjectResult CheckOnStatusCodeToReturnAndReturnOverride(VMClass onlinevm) {
			var hasStatus = false;
			var code = HttpStatusCode.OK;
			var x = onlinevm.ViewModelClass.ViewModel.GetOclVariableValueFromName("vReturnStatusCode");
			if(x != null) {
				if(x.AsObject is string && !string.IsNullOrEmpty((string)x.AsObject)) {
					try {
						code = (HttpStatusCode)Enum.Parse(typeof(HttpStatusCode), (string)x.AsObject, true);
						hasStatus = true;
					}
					catch {
					}
				}
			}

			var message = "";
			var y = onlinevm.ViewModelClass.ViewModel.GetOclVariableValueFromName("vReturnMessage");
			if(y != null) {
				if(y.AsObject is string) {
					message = (string)y.AsObject;
					// Any string message, even an empty one, counts as an override.
					hasStatus = true;
				}
			}

			if(!hasStatus)
				return null;
			return StatusCode((int) code, message);
		}
	}
}
