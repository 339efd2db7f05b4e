// Stand-in for the framework's shared WebAssembly interfaces (MDriven.SharedInterfaces.WebAssembly):
// only the members the project calls, so the server and the client compile and run on them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MDriven.SharedInterfaces.WebAssembly
{
    /// <summary>The client-side application service: knows the server url and the HttpClient to reach it.</summary>
    public interface IMDrivenBlazorApp
    {
        void InitWith(string serverurl, HttpClient httpClient);
        string GetServerUrl();
        HttpClient GetHttpClient();
    }

    /// <summary>Marks a top level component that may replace the default client component.</summary>
    public interface IMDrivenBlazorTopLevelComponent
    {
    }

    public interface IDataError
    {
        string Target { get; }
        string Message { get; }
    }

    public interface IVMLeftSideAction
    {
        string Name { get; }
        string Presentation { get; }
        bool Enabled { get; }
    }

    public interface IVMLeftSideActionGroup
    {
        string Name { get; }
        ICollection<IVMLeftSideAction> Actions { get; }
    }

    /// <summary>One row (object) of a view model class as the UI sees it.</summary>
    public interface IVMClassObject
    {
        string IdForVMClassObject { get; }
        string IdForObject { get; }
        string NameForVMClass { get; }
        string AsString { get; }
        bool HasActions { get; }
        int VolatileGridRowIndex { get; set; }
        IComponentDataHolder Column(string name);
        ICollection<string> ColumnNames();
        void Execute(string actionName, bool wasctrlheld);
        ICollection<IVMClassObject> GetNestingList(string column);
    }

    /// <summary>The data behind one rendered control.</summary>
    public interface IComponentDataHolder
    {
        object Value { get; set; }
        ICollection<IVMClassObject> NestingList { get; }
        IQueryable<IVMClassObject> NestingListAsQueryable { get; }
        string Label { get; }
        bool Visibility { get; }
        bool ReadOnly { get; }
        string Style { get; }
        string HelperText { get; set; }
        string Placeholder { get; set; }
        IVMClassObject Owner { get; }
        string ErrorText { get; set; }
        string ValueAsString { get; set; }
        string AsIdWhenCombo { get; set; }
        int? ValueAsInt { get; set; }
        double? ValueAsDouble { get; set; }
        DateTime? ValueAsDateTime { get; set; }
        bool ValueAsBool { get; set; }
        bool? ValueAsBoolNullable { get; set; }
        string ValueAsExpectedImageUrl { get; }
        string ValueAsBlobDownloadLink { get; }
        string Checksum { get; }
        T GetValue<T>();
        void SignalInvalidateFromUI();
        void SubscribeTo(Action callbackOnNotify);
    }

    /// <summary>What a rendered view asks of the view it shows.</summary>
    public interface IViewClient
    {
        string VMId { get; }
        string VMClassId { get; }
        bool IsSidebarVisible { get; set; }
        bool ActionsNotEmpty { get; }
        bool ShowErrorsAndWarningsList { get; set; }
        double ScreenW { get; }
        double ScreenH { get; }
        bool HideSidebar { get; }
        bool HideMenubar { get; }
        bool RenderModeIsFlexbox { get; set; }
        bool IsSkipWhenBacking { get; set; }
        IEnumerable<IVMLeftSideAction> ActionListTopLevelToolbar();
        IEnumerable<IVMLeftSideActionGroup> ActionSubMenuGroupsToolbar();
        void CallServerAction(string vmClassName, string actionName, bool wasctrlheld);
        void Closed();
        IEnumerable<IDataError> GetErrorsAndWarnings();
        string GetFullUrlToThis();
        bool GetIsDirty();
        bool GetIsModalOkEnabled();
        ICollection<IVMLeftSideActionGroup> GetSortedActionGroups();
        bool GetUsesTheToolbar();
        string GetVMStatusValue(string nesting, string name, string kind, Action callback);
        ICollection<IVMClassObject> GetNestingList(string nesting, string column);
        IComponentDataHolder GetComponentDataHolderCursored(string nesting, string column);
        string GetVMVariableValue(string nameOfVar, Action callback);
        IVMClassObject Root();
        void SetVMVariableValue(string nameOfVar, object value);
        ICollection<IVMLeftSideAction> StateActions();
        void SubscribeToCursored(string nesting, string column, Action callbackOnNotify);
        void SubscribeToLeftSideActions(string typeofcontrol, Action callbackOnNotify);
        void SubscribeToScreenDimensions(Action callback);
        Task UploadFile(string target, string vmclassid, Stream data, long size, string filename);
    }
}
