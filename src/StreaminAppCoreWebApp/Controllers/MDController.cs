/*
 * Renders the MD index view, passing the turnkey application name and a fixed version string to it
 * through ViewBag.
 */
using System;
using Microsoft.AspNetCore.Mvc;

namespace StreaminAppCoreWebApp.Controllers
{
    public class MDController : Controller
    {
        public IActionResult Index()
        {            
            ViewBag.ApplicationName = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ApplicationName;            
            ViewBag.Version = "7.2.0.16743";
            return View();
        }
    }
}
