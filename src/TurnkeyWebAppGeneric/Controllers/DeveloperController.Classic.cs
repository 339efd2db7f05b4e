/*
 * Serves debug pages and raw log files, each gated by CheckOk, which passes when debug mode is on
 * in settings or the password query parameter matches the configured debug password. ServerInfo
 * and MemoryInfo bind request values into their models only after the check passes and throw HTTP
 * 501 when it fails. Log and Errors read a fixed file from the logs folder through LogBase and
 * answer with a short plain message when refused.
 */
using System.Web.Mvc;
using System.IO;
using Eco.MVC;


namespace TurnkeyWebAppGeneric.Controllers
{
    public class DeveloperController : Controller
    {
        private bool CheckOk()
        {
            // Example: with debug mode off and a configured password, ?password= with that value
            // passes; when no password is configured the null test fails, so a request without the
            // parameter cannot pass by null matching null.
            if (TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfo
                || ((TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfoPassword
                     != null)
                    && (TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfoPassword
                        == Request.QueryString["password"])))
            {
                return true;
            }
            else
                return false;

        }
        public ActionResult ServerInfo()
        {
            // Bound only after the check, since the model's setters change process-wide settings.
            var serverDebugInfo = new ServerDebugInfo();
            if (CheckOk())
            {
                TryUpdateModel(serverDebugInfo);
                return View("ServerInfo", serverDebugInfo);
            }
            else
                throw new System.Web.HttpException(501, "Turnkey server not in debug mode - please turn on Debug mode in Portal or TurnkeySettings.xml.");
        }

        public ActionResult MemoryInfo()
        {
            // Bound only after the check, since the model's setters change process-wide settings.
            var memoryInfoVM = new MemoryInfoVM();
            if (CheckOk())
            {
                TryUpdateModel(memoryInfoVM);
                return View("MemoryInfo", memoryInfoVM);
            }
            else
                throw new System.Web.HttpException(501, "Turnkey server not in debug mode - please turn on Debug mode in Portal or TurnkeySettings.xml.");
        }

        /// <summary>
        /// Opens the file with FileShare.ReadWrite so a log still held open for writing can be
        /// read; a missing file gives empty content instead of an error.
        /// </summary>
        ActionResult LogBase(string file)
        {
            string s = string.Empty;
            // The file name is resolved relative to the mapped ~/logs folder.
            var path = Path.Combine(MapPathService.MapPath("~/logs"), file);
            if (System.IO.File.Exists(path))
            {
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Disposing the reader also closes the underlying FileStream.
                using (StreamReader sr = new StreamReader(fs))
                {
                    s = sr.ReadToEnd();
                }
            }

            return new ContentResult() { Content = s };
        }

        public ActionResult Log()
        {
            if (CheckOk())
                return LogBase("TurnkeyServerRollingDEBUG.txt");
            else
                return new ContentResult() { Content = "Not debug mode or wrong pwd "};
        }

        public ActionResult Errors()
        {
            if (CheckOk())
                return LogBase("TurnkeyServerLogRollingERRORS.txt");
            else
                return new ContentResult() { Content = "Not debug mode or wrong pwd "};
        }

    }


}
