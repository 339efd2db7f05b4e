/*
 * Defines server update commands that carry a process-wide sequence number and a cached identity
 * key. It also defines client command message types, each with a view model id plus the fields for
 * an update, file upload, action, row click or drag and drop.
 */
using System;

namespace TurnkeyInterfaces
{
	public class ServerUpdateCommand
	{
		/// <summary>
		/// Shared by every subclass, so MNo orders commands across all types; it starts at 0, so
		/// the first command gets 1.
		/// </summary>
		static int _MNoCounter = 0;
		private string _immutablekey = null;
		public ServerUpdateCommand()
		{
			// The increment is atomic, so commands built on several threads at once get distinct
			// numbers.
			MNo = System.Threading.Interlocked.Increment(ref _MNoCounter);
		}
		public int MNo { get; set; }

		/// <summary>
		/// Uses the runtime type, so each subclass reports its own name.
		/// </summary>
		public string CType => GetType().Name;

		/// <summary>
		/// Subclasses override this to build their key; the base returns an empty string.
		/// </summary>
		protected virtual string InitKey()
		{
			return "";
		}
		/// <summary>
		/// Built on the first call and cached; InitKey runs again only after RefreshIdKey. An empty
		/// key is not null, so it is cached as well.
		/// </summary>
		public string IdKey()
		{
			if (this._immutablekey == null)
				_immutablekey = InitKey();
			return _immutablekey;
		}
		/// <summary>
		/// Call after a change that should alter the key, or IdKey keeps returning the old one.
		/// </summary>
		public void RefreshIdKey()
		{

			this._immutablekey = null;
		}

		public bool IsGarbage { get; set; }

	}

	public class ClientCommand
	{
		public string VMId;
	}
	public class ClientCommand_Update : ClientCommand
	{
		public string VMClassId;
		public string Attribute;
		public string Value;
		public int InstanceId;
	}
	public class ClientCommand_UploadFile : ClientCommand
	{
		public string Target; //Mlwid (also vmid)
		public string VMClassId;
		public string FileName;
	}

	public class ClientCommand_ActionExecute : ClientCommand
	{
		public string VMClassName;
		public string Action;
		public string ClientIdForNavigationVerification;
	}
	public class ClientCommand_ActionRowClickExecute : ClientCommand
	{
		public string VMClassId;
		public string Action;
		public string ClientIdForNavigationVerification;
	}
	public class ClientCommand_DragDrop : ClientCommand
	{
		public string Target; //Mlwid
		public string Source; //Mlwid
	}

}
