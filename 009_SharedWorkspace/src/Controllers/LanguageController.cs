/*
 * Selects and remembers the user's UI language and resolves localized variants of resource files.
 * Index stores the chosen culture on the logged-in user's record, when there is one, and in a
 * year-long cookie. GetLanScript, GetLan and GetCulturedFile walk from the current UI culture
 * through its parent cultures. At each step they use GetLanguageFile to build the candidate file
 * name and stop at the first one that exists on disk.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Globalization;
using System.IO;
using SharedWorkspace.Attributes;
using OnlineBase;
using LicenseBase.Db.Action;

namespace SharedWorkspace.Controllers
{
    public class LanguageController : BaseController
    {

        [AllowAnonymous]
        [SkipLogging]
        public String Index(string culture)
        {
            if (UserLogin.CurrentUser != null && UserLogin.CurrentUser.DbUser != null)
            {
                var useraction = new UserAction(LicenseBase.Db.Action.UserLogin.CurrentUser.DbUser);
                useraction.SetLanguage(culture);
            }

            // An existing cookie is updated in place rather than recreated; either way it is added
            // to the response with a fresh one-year expiry, because request cookies are not sent
            // back on their own.
            var language = base.Request.Cookies["SharedWorkspaceCulture"];
            if (language != null)
            {
                language.Value = culture;
                language.Expires = DateTime.Now.AddYears(1);
            }
            else
            {
                language = new HttpCookie("SharedWorkspaceCulture");
                language.Value = culture;
                language.Expires = DateTime.Now.AddYears(1);
            }
            base.Response.Cookies.Add(language);

            return "success";
        }

        [SkipLogging]
        [AllowAnonymous]
        public ActionResult GetLanScript()
        {   
            // Serves the localized variant of the client's resource id script, or the plain Ids.js
            // when no variant for the current UI culture or its parents exists.
            var path = Settings.FileRoot + "Scripts\\TypeScript\\resources\\Ids.js";
            var file = GetCulturedFile(path);
            return File(file, "text/javascript");
        }

        public static String GetLan(string path)
        {
            // Returns the file-name suffix for the closest culture that has a file, e.g. for de-CH
            // it checks Ids.de-CH.js, then Ids.de.js, then Ids.js, returning ".de-CH", ".de" or ""
            // respectively.
            for (var curr = CultureInfo.CurrentUICulture; curr != null; curr = curr.Parent)
            {
                if (System.IO.File.Exists(GetLanguageFile(path, curr.IetfLanguageTag)))
                {
                    if (curr.IetfLanguageTag.Length < 1)
                        return "";
                    else
                        return "." + curr.IetfLanguageTag;
                }
                // The invariant culture is its own parent, so the loop never reaches null; this
                // comparison ends it, and GetLan then reports null when no candidate exists, while
                // GetCulturedFile below falls back to the given path.
                if (curr == null || curr.IetfLanguageTag == curr.Parent.IetfLanguageTag)
                    return null;
            }
            return "";
        }
        public static String GetCulturedFile(string path)
        {
            for (var curr = CultureInfo.CurrentUICulture; curr != null; curr = curr.Parent)
            {
                if (System.IO.File.Exists(GetLanguageFile(path, curr.IetfLanguageTag)))
                {
                    return GetLanguageFile(path, curr.IetfLanguageTag);
                }
                if (curr == null || curr.IetfLanguageTag == curr.Parent.IetfLanguageTag)
                    return path;
            }
            return path;
        }

        private static String GetLanguageFile(string path, string lan)
        {
            if (!string.IsNullOrEmpty(lan))
                lan = "." + lan;
            // E.g. path root\Ids.js with lan "de" gives root\Ids.de.js; an empty lan gives back
            // the same directory, name and extension.
            return Path.GetDirectoryName(path) + "\\" +
            Path.GetFileNameWithoutExtension(path) + lan + Path.GetExtension(path);
        }

    }
}
