/*
 * Declares the messages that pass between client and server: one client command reporting that a
 * modal closed, and server update commands for actions, attribute and collection changes,
 * navigation, errors, reports and app status. Most are plain public-field carriers. Several
 * override InitKey to build an identifying string from their key fields, and ToString to show that
 * key with a few values. Action and ActionRemove build the same key, so adding and removing one
 * action on one class share it.
 */
using System;
using TurnkeyInterfaces;
using AppCompleteGeneric;


namespace StreamingApp{
public class ClientCommand_CloseModal : ClientCommand {
   public bool ClosedWithOk;
   public string StartingAction;
   public StreamingViewModel VMClosing;
   public string ActionContextId;  
}
public class ServerUpdateCommand_Roundtrip : ServerUpdateCommand {
    public string ClientIdForNavigationVerification;
    public string Key;
   /// <summary>
   /// Joins IdKey() with Key and the verification id, separated by spaces.
   /// </summary>
   public override string ToString() {
      return IdKey()+" "+Key.ToString()+" "+ClientIdForNavigationVerification;
   }
}
public class ServerUpdateCommand_AppInfo : ServerUpdateCommand {
public bool IsDirty;
public int ServerQueueLength;
public int MessagesReceivedFromClient;
public int SuggestCallbackInSecs;
public Nullable<int> NumVmsInApp;
public int InstanceId;
public int ServersHighestMNo;
public string ServerStatus;
public string RootObjectStatus;
public string WindowHeader;
public int AsyncQueueCount;
public int MarkersForActionsRunning;

public string ServerInfoText;
public bool Debugmode;
public bool Error;
public bool LostContext;
public DateTime ServerAliveAt;
public string[] GlobalActionEorVName;
public int[] GlobalActionEorVEnable;
public int[] GlobalActionEorVVisible;

}
public class ServerUpdateCommand_ReportReadyForDownload : ServerUpdateCommand {
   public string ReportId;
   public string DownloadUrl;
}
public class ServerUpdateCommand_Action : ServerUpdateCommand {
   public string VMClassName;
   public string Action;
   public bool Enable;
   public string Presentation;
   public string SortKey;
   public bool IsModal;
   public bool IsPopUp;
   public string View;
   public string PresentationOfTarget;
   public string AreYouSureQuestion;
   public string AreYouSureExecuteVerb;
   public string AreYouSureCancelVerb;
   public string Class;
   public string GroupHeader;
   public string SubMenuGroup;
   public string SubMenuGroupSortKey;
   public string HintWhenDisabled;
   public string HintWhenEnabled;
   public string Icon;
   public string ActionRenderPosition;
   /// <summary>
   /// Shows the key with the enable flag and both presentation strings, so two updates for one
   /// action differ here only in these values.
   /// </summary>
   public override string ToString() {
      return IdKey()+" "+Enable.ToString()+" "+Presentation+" "+PresentationOfTarget;
   }
   /// <summary>
   /// The key is made from class name and action name, e.g. "Order Action:Save", and leaves out all
   /// display fields.
   /// </summary>
   protected override string InitKey() {
      return VMClassName+" Action:"+Action;
   }
}
public class ServerUpdateCommand_ActionRemove : ServerUpdateCommand {
   public string VMClassName;
   public string Action;
   public string ActionRenderPosition;
   /// <summary>
   /// The text says "ActionRemove:", but InitKey below uses "Action:", giving the same key as
   /// ServerUpdateCommand_Action.
   /// </summary>
   public override string ToString() {
      return VMClassName+" ActionRemove:"+Action;
   }
   protected override string InitKey() {
      return VMClassName+" Action:"+Action;
   }
}
public class ServerUpdateCommand_IdChange : ServerUpdateCommand {
   public string OldVMClassId;
   public string NewVMClassId;
}
public class ServerUpdateCommand_HasVMClassId : ServerUpdateCommand {
   public string VMClassId;
}
public class ServerUpdateCommand_UpdateAttribute : ServerUpdateCommand_HasVMClassId {
   public string Attribute;
   public string Value;
   public string DataType {get;set;}
   /// <summary>
   /// Shows the key followed by the value and its data type.
   /// </summary>
   public override string ToString() {
      return IdKey()+" "+Value+" "+DataType;
   }
   /// <summary>
   /// The key holds only id and attribute, e.g. "v1 Name", so every value update for one attribute
   /// yields one key.
   /// </summary>
   protected override string InitKey() {
      return VMClassId+" "+Attribute;
   }
   /// <summary>
   /// These internal flags are visible only inside this assembly and start as false.
   /// </summary>
   internal bool _ValueIsNewVMClassId=false;
   internal bool _ValueIsNewExternalId=false;
}
public class ServerUpdateCommand_Navigate : ServerUpdateCommand {
    public string Url;
    public bool TargetIsInAppAndAngular;
    public string View;
    public string Id;
    public string ClientIdForNavigationVerification;
    public bool IsModal;
    public bool IsPopUp;
    public string ActionName;
    public bool NewTab;
}
public class ServerUpdateCommand_ModalCodeClose : ServerUpdateCommand {
   public bool IsCloseWithOk;
}
public class ServerUpdateCommand_DataError : ServerUpdateCommand {
   public string Target;
   public string Message;
   /// <summary>
   /// The key is just Target, so errors for the same target share a key whatever their message.
   /// </summary>
   protected override string InitKey() {
      return Target;
   }
}
public class ServerUpdateCommand_ShowActionMenuForNesting : ServerUpdateCommand {
   public string ClientIdForNavigationVerification;
   public string VMClassId;
}
public class ServerUpdateCommand_UpdateCollection : ServerUpdateCommand_HasVMClassId{
   public string Attribute;
   public string UpdateType;
   public string[] NewValues;
   public string[] OldValues;
   public int NewValuesStartIndex;
   public int OldValuesStartIndex;
   /// <summary>
   /// Adds the update type to the value-bearing key, which has no IdKey() call.
   /// </summary>
   public override string ToString() {
      return InitKey()+" "+UpdateType;
   }
   /// <summary>
   /// Each value is followed by a comma and null arrays add nothing, e.g. VMClassId "v1", Attribute
   /// "Items", NewValues ["a","b"], OldValues null gives "v1 Items a,b,".
   /// </summary>
   protected override string InitKey() {
    string joinedNewValues="";
     if(NewValues!=null)
         foreach(var aValue in NewValues)
            joinedNewValues += aValue+","; 
    string joinedOldValues="";
     if(OldValues!=null)
         foreach(var aValue in OldValues)
            joinedOldValues += aValue+","; 
     return VMClassId+" "+Attribute+" "+joinedNewValues+joinedOldValues;
  }
  /// <summary>
  /// Leaves out the values, so all commands touching one list of one object share this key.
  /// </summary>
  public string IdKey_MatchingAllCmdsForList() {
      return VMClassId+" "+Attribute;
  }
}
}
