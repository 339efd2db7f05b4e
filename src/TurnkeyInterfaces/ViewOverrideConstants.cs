/*
 * Holds the file name suffixes that mark view overrides: content inside a standard view, a script
 * and a stylesheet.
 */
namespace TurnkeyInterfaces
{
    public static class ViewOverrideConstants
    {
        public static string ViewOverride_FilePostfix_ContentInStandard = "_VO_CONTENT_IN_STD.cshtml";
        public static string ViewOverride_FilePostfix_Script = "_VO_SCRIPT.js";
        public static string ViewOverride_FilePostfix_Css = "_VO_CSS.css";
    }
}
