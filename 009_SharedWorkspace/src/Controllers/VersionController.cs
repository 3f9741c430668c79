using System;
using System.Web;
using System.Web.Mvc;
using System.Reflection;

namespace SharedWorkspace.Controllers
{
    public class VersionController : Controller
    {
        public string Index()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
