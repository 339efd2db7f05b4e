/*
 * Serves a component assembly to a client as a Base64 string. It first builds a list of folders to
 * search: EXT_ComponentsRazor under the current directory, then each segment of
 * TurnKeyEcoSpaceCreator.EXT_ComponentsRazorPath. It searches those folders in order, recursively,
 * for the assembly name plus an extension chosen by the client platform. It returns the bytes of
 * the first file found, or an empty string when no folder holds a match.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;

namespace StreaminAppCoreWebApp.Controllers
{
    public class MDCompDownloadController : Controller
    {

        [Route("api/BlazorComponentDownload/{assemblyname}/{osdesc}")]
        public string BlazorComponentDownload(string assemblyname, string osdesc)
        {
            string extension = ".dll";
            // The comparison is case sensitive, so only exactly "Browser" gets the gzipped
            // WebAssembly file; any other osdesc, such as "browser" or "Windows", gets ".dll".
            if (osdesc == "Browser")
                extension = ".wasm.gz";

            var defaultComponentPath = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + "EXT_ComponentsRazor" + Path.DirectorySeparatorChar;
            var list = new List<String>();
            list.Add(defaultComponentPath);
            // if "TKEcoSpaceModel_EXT_ComponentsRazorPath" in appsetting  then use that as well
            if (!String.IsNullOrEmpty(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.EXT_ComponentsRazorPath))
            {
                // Segments are used untrimmed; an empty segment, as from a trailing ';', fails
                // Directory.Exists and is skipped.
                var split = TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.EXT_ComponentsRazorPath.Split(';');
                foreach (var item in split)
                {
                    list.Add(item);
                }
            }

            // List order decides ties: a match in the default folder wins over the same file in a
            // configured folder.
            foreach (var extfolder in list)
            {
                var ret = SearchPath(extfolder, assemblyname + extension);
                if (!String.IsNullOrEmpty(ret))
                    return ret;
            }

            return "";
        }

        private string SearchPath(string path, string assemblyandext)
        {
            if (!Directory.Exists(path))
                return "";
            // The search recurses into subfolders; when several copies exist, the first entry
            // returned is used, and GetFiles does not promise any order.
            var files = Directory.GetFiles(path, assemblyandext, SearchOption.AllDirectories);
            if (files.Length != 0)
            {
                if (System.IO.File.Exists(files[0]))
                {
                    var bytes = System.IO.File.ReadAllBytes(files[0]);
                    return Convert.ToBase64String(bytes);
                }
            }
            return "";
        }
    }

}
