// Stand-in for the framework's action runtime (Eco.Actions.Runtime): global, class and context actions read
// from the model's Actions element, menu groups, styles, and the helpers that run on-show and after-modal-ok
// expressions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.UmlRt;

namespace Eco.Actions.Runtime
{
    public enum ExecuteFrameworkRuntimeActionRT
    {
        None, ToggleMenu, SetModalRetCancel, SetModalRetOk, ShowDebugInfo, RedoChanges, ShowQualityInfo,
        SaveChanges, UndoChanges, ToggleReadOnlyMode, NavBack
    }

    public class MenuGroupRuntime
    {
        public string Name { get; set; }
        public string SortKey { get; set; } = "";
        public string GetNameWithTranslation(EcoSpace es) => es?.GetEcoService<Eco.Services.IMDrivenUITranslation>()?.Translate(Name) ?? Name;
    }

    /// <summary>
    /// One action of the model. In the model file (inside &lt;Actions&gt;):
    /// &lt;GlobalAction|ClassAction|ContextAction Name="" Presentation="" Class="(class actions)" ViewModel="(context actions)"
    ///   Execute="action expression" Enable="ocl" BringUp="view" RootObject="expression" Modal="true" PopUp="true"
    ///   OnShow="expression" AfterModalOk="expression" ModalOkEnable="ocl" AutoSave="true" Framework="SaveChanges|..."
    ///   MenuGroup="" SortKey="" AreYouSure="" AccessGroup=""/&gt;
    /// </summary>
    public abstract class AbstractActionRuntime
    {
        public string ModelName { get; set; }
        public string UniqifiedName { get; set; }
        public string Name => ModelName;
        public string RuntimeName => ModelName;
        public string Presentation { get; set; } = "";
        public string EnableExpression { get; set; } = "";
        public string ExecuteExpression { get; set; } = "";
        public string AreYouSureQuestion { get; set; } = "";
        public string AreYouSureExecuteVerb { get; set; } = "";
        public string AreYouSureCancelVerb { get; set; } = "";
        public string HintWhenDisabled { get; set; } = "";
        public string HintWhenEnabled { get; set; } = "";
        public string DividerGroupTag { get; set; } = "";
        public string DividerGroupTagSortKey { get; set; } = "";
        public string SubMenuGroup { get; set; } = "";
        public string SubMenuGroupSortKey { get; set; } = "";
        public string SortKey { get; set; } = "";
        public string SortKeyCombined => SubMenuGroupSortKey + DividerGroupTagSortKey + SortKey + ModelName;
        public string BringUpViewModel_RuntimeName { get; set; } = "";
        public bool ViewModelIsModal { get; set; }
        public bool ViewModelIsPopUp { get; set; }
        public string ViewModelRootObjectExpression { get; set; } = "";
        public string ViewModelExecuteExpressionOnShow { get; set; } = "";
        public string ViewModelExecuteExpressionAfterModalOk { get; set; } = "";
        public string ViewModelModalOkEnableExpression { get; set; } = "";
        public bool AutoSave { get; set; }
        public string AccessGroup { get; set; } = "";
        public ExecuteFrameworkRuntimeActionRT ExecuteFrameworkRuntimeAction { get; set; }

        static string Translate(EcoSpace es, string text) => es?.GetEcoService<Eco.Services.IMDrivenUITranslation>()?.Translate(text) ?? text;
        public string GetPresentationWithTranslation(EcoSpace es) => Translate(es, string.IsNullOrEmpty(Presentation) ? ModelName : Presentation);
        public string GetAreYouSureQuestionWithTranslation(EcoSpace es) => Translate(es, AreYouSureQuestion);
        public string GetSubMenuGroupWithTranslation(EcoSpace es) => Translate(es, SubMenuGroup);

        /// <summary>An action with an access group shows only where that group is asked for.</summary>
        public bool VisibleDueToAccessGroups(EcoSpace es, HashSet<string> targetGroups)
        {
            if (string.IsNullOrEmpty(AccessGroup) || targetGroups == null || targetGroups.Count == 0) return true;
            return targetGroups.Contains(AccessGroup);
        }

        public virtual AbstractActionRuntime ResolvedAction() => this;

        public static int CompareAA(AbstractActionRuntime a, AbstractActionRuntime b) => string.CompareOrdinal(a?.SortKeyCombined, b?.SortKeyCombined);

        internal virtual void ReadFrom(XElement e)
        {
            ModelName = UniqifiedName = (string)e.Attribute("Name");
            Presentation = (string)e.Attribute("Presentation") ?? ModelName;
            EnableExpression = (string)e.Attribute("Enable") ?? "";
            ExecuteExpression = (string)e.Attribute("Execute") ?? "";
            AreYouSureQuestion = (string)e.Attribute("AreYouSure") ?? "";
            BringUpViewModel_RuntimeName = (string)e.Attribute("BringUp") ?? "";
            ViewModelIsModal = (bool?)e.Attribute("Modal") ?? false;
            ViewModelIsPopUp = (bool?)e.Attribute("PopUp") ?? false;
            ViewModelRootObjectExpression = (string)e.Attribute("RootObject") ?? "";
            ViewModelExecuteExpressionOnShow = (string)e.Attribute("OnShow") ?? "";
            ViewModelExecuteExpressionAfterModalOk = (string)e.Attribute("AfterModalOk") ?? "";
            ViewModelModalOkEnableExpression = (string)e.Attribute("ModalOkEnable") ?? "";
            AutoSave = (bool?)e.Attribute("AutoSave") ?? false;
            SubMenuGroup = (string)e.Attribute("MenuGroup") ?? "";
            SortKey = (string)e.Attribute("SortKey") ?? "";
            AccessGroup = (string)e.Attribute("AccessGroup") ?? "";
            if (Enum.TryParse<ExecuteFrameworkRuntimeActionRT>((string)e.Attribute("Framework") ?? "None", out var f))
                ExecuteFrameworkRuntimeAction = f;
        }
    }

    public class GlobalActionRuntime : AbstractActionRuntime { }

    public class ClassActionRuntime : AbstractActionRuntime
    {
        public string ClassName { get; set; }
        internal override void ReadFrom(XElement e)
        {
            base.ReadFrom(e);
            ClassName = (string)e.Attribute("Class");
        }
    }

    public class ContextActionRuntime : AbstractActionRuntime
    {
        public string ViewModelName { get; set; }
        internal override void ReadFrom(XElement e)
        {
            base.ReadFrom(e);
            ViewModelName = (string)e.Attribute("ViewModel");
        }
    }

    public static class ActionOrdering
    {
        public static List<T> OrderBy<T>(this IEnumerable<T> source, Comparison<T> comparison)
        {
            var l = source.ToList();
            l.Sort(comparison);
            return l;
        }
    }

    public class ActionsRuntime
    {
        public List<GlobalActionRuntime> GlobalActions { get; } = new List<GlobalActionRuntime>();
        public List<ClassActionRuntime> ClassActions { get; } = new List<ClassActionRuntime>();
        public List<ContextActionRuntime> ContextActions { get; } = new List<ContextActionRuntime>();
        public Dictionary<string, MenuGroupRuntime> MenuGroups { get; } = new Dictionary<string, MenuGroupRuntime>();
        public Dictionary<string, AbstractActionRuntime> AllActionsByUniqifiedName { get; } = new Dictionary<string, AbstractActionRuntime>();
        /// <summary>Style name to its css body, from the StylesInModel element.</summary>
        public Dictionary<string, string> Styles { get; } = new Dictionary<string, string>();
    }

    /// <summary>Reads the Actions element of a model file.</summary>
    public class ActionsRTCreator
    {
        public XDocument XDoc { get; private set; }

        public static ActionsRTCreator LoadFromXmlString(string xml) => new ActionsRTCreator { XDoc = XDocument.Parse(xml) };

        public ActionsRuntime CreateRuntime()
        {
            var rt = new ActionsRuntime();
            var root = XDoc.Root;
            foreach (var mg in root.Elements("MenuGroup"))
                rt.MenuGroups[(string)mg.Attribute("Name")] = new MenuGroupRuntime { Name = (string)mg.Attribute("Name"), SortKey = (string)mg.Attribute("SortKey") ?? "" };
            foreach (var e in root.Elements())
            {
                AbstractActionRuntime a = e.Name.LocalName switch
                {
                    "GlobalAction" => new GlobalActionRuntime(),
                    "ClassAction" => new ClassActionRuntime(),
                    "ContextAction" => new ContextActionRuntime(),
                    _ => null
                };
                if (a == null) continue;
                a.ReadFrom(e);
                if (rt.MenuGroups.TryGetValue(a.SubMenuGroup, out var group))
                    a.SubMenuGroupSortKey = group.SortKey;
                if (a is GlobalActionRuntime g) rt.GlobalActions.Add(g);
                if (a is ClassActionRuntime c) rt.ClassActions.Add(c);
                if (a is ContextActionRuntime x) rt.ContextActions.Add(x);
                rt.AllActionsByUniqifiedName[a.UniqifiedName] = a;
            }
            ParseStylesInModel(rt, root.Element("StylesInModel"));
            return rt;
        }

        /// <summary>&lt;StylesInModel&gt;&lt;Style Name="x"&gt;css body&lt;/Style&gt;&lt;/StylesInModel&gt;</summary>
        public void ParseStylesInModel(ActionsRuntime runtime, XElement stylesInModel)
        {
            if (runtime == null || stylesInModel == null) return;
            runtime.Styles.Clear();
            foreach (var s in stylesInModel.Elements("Style"))
                runtime.Styles[(string)s.Attribute("Name")] = s.Value;
        }
    }

    public static class ActionOnShowHelper
    {
        /// <summary>Runs the action's on-show expression with the shown view's root as self.</summary>
        public static void CheckAndPerformOnShow(EcoSpace es, AbstractActionRuntime a, IExternalVariableList ourVars, IExternalVariableList theirVars, IElement startingObject, IElement shownRoot)
        {
            if (a == null || string.IsNullOrEmpty(a.ViewModelExecuteExpressionOnShow)) return;
            es.ActionLanguage.Evaluate(shownRoot ?? startingObject, a.ViewModelExecuteExpressionOnShow, Merge(ourVars, theirVars));
        }

        internal static IExternalVariableList Merge(IExternalVariableList first, IExternalVariableList second)
        {
            var l = new VariableList();
            if (second != null) foreach (var v in second) l.Add(v.Name, v.Element);
            if (first != null) foreach (var v in first) l.Add(v.Name, v.Element);
            return l;
        }
    }

    public static class ActionModalityHelper
    {
        /// <summary>After a modal closed with ok, runs the action's after-ok expression on the action's context.</summary>
        public static void CheckAndPerformActionAfterOk(EcoSpace es, IExternalVariableList modalVars, IEcoObject context, AbstractActionRuntime action, IExternalVariableList ownVars)
        {
            if (action == null || string.IsNullOrEmpty(action.ViewModelExecuteExpressionAfterModalOk)) return;
            es.ActionLanguage.Evaluate(context?.AsIObject(), action.ViewModelExecuteExpressionAfterModalOk, ActionOnShowHelper.Merge(ownVars, modalVars));
        }
    }
}
