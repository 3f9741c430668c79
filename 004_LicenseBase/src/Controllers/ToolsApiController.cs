/*
 * Serves Basic-authenticated MVC endpoints for an external tools client: upserting customers,
 * resending welcome mails, exporting migration data, and creating, updating, deleting and reading
 * SSO school logins. For purpose "gar" each SSO change is first sent to GAR through GarAction, and
 * the local SSO_Login row is written only after that succeeds. Errors the caller can act on come
 * back as 409, with the text both in the body and in an "errormessage" header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Dapper;
using DapperExtensions;
using LicenseBase.Attributes;
using LicenseBase.Db;
using LicenseBase.Db.Action;
using LicenseBase.Db.Model;
using LicenseBase.Models;
using OnlineBase;
using OnlineBase.Models;
using AllowAnonymousAttribute = System.Web.Mvc.AllowAnonymousAttribute;

namespace LicenseBase.Controllers
{
    [AllowAnonymous]
    [BasicAuthentication]
    public class ToolsApiController : Controller
    {
        [HttpPost]
        public string UpsertCustomer(CreateAccountModel model = null)
        {
            Guid id;
            try
            {
                // A License_Id on the model selects the update path and is echoed back as the id;
                // without it a new customer is created and its new id is returned.
                if (model.License_Id != null)
                {
                    id = model.License_Id.Value;
                    ToolsAction.HandleUpdateFromTools(model);
                }
                else
                {
                    id = ToolsAction.HandleCreateFromTools(model);
                }
            }
            catch (KnownException e)
            {
                Response.StatusCode = 409;
                Response.AddHeader("errormessage", e.Message);
                return e.Message;
            }
            // 201 is returned for updates as well as for creations.
            Response.StatusCode = 201;
            return id.ToString();
        }

        [HttpGet]
        public HttpStatusCodeResult ResendWelcomeEmail(Guid id)
        {
            // ToolsAction.ResendEmail also has an overload taking a SendMailModel, used by the
            // POST action below.
            ToolsAction.ResendEmail(id);
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [HttpPost]
        public HttpStatusCodeResult SendWelcomeCleverbridgeEmail(SendMailModel model)
        {
            ToolsAction.ResendEmail(model);
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [HttpGet]
        public JsonResult GetMigrationData()
        {
            // AllowGet is required because MVC's Json refuses GET requests by default.
            var customers = ToolsAction.GetFirstTimeImportModel();

            return Json(customers, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public JsonResult GetBelbeRel(Guid? latestscustomerid)
        {
            // A missing id short-circuits to an empty JSON list; no AllowGet is needed because
            // this action is POST-only.
            if (latestscustomerid == null)
                return Json(new List<ToolsCustomerMigrationModel>());
            var customers = ToolsAction.GetUpdatedBelbeRel(latestscustomerid.Value);

            return Json(customers);
        }

        [AllowAnonymous]
        [HttpGet]
        public string TestMails(string email, string language)
        {
            MailAction.TestToolsMails(email, language);
            return "Ok";
        }

        [HttpPost]
        public ActionResult AddSSOCustomer(SSO_Login loginInfo)
        {
            // Purpose is lowercased and SchoolId uppercased so the lookup and the "gar" comparison
            // do not depend on the caller's casing, e.g. "GAR" and "0123abc" become "gar" and
            // "0123ABC".
            loginInfo.Purpose = loginInfo.Purpose.ToLower();
            loginInfo.SchoolId = loginInfo.SchoolId.ToUpper();
            // An existing row for the same purpose and school turns this into an update; the dates
            // are converted only after this check, so the update path converts them once.
            if (LicenseContext.Current.GetSSOLogin(loginInfo.Purpose, loginInfo.SchoolId) != null)
                return UpdateSSOCustomer(loginInfo);

            // ToUniversalTime treats a DateTime of Unspecified kind as local time and leaves a Utc
            // value unchanged.
            loginInfo.CreateDate = loginInfo.CreateDate.ToUniversalTime();
            loginInfo.ExpireDate = loginInfo.ExpireDate.ToUniversalTime();

            Log.Info("Create SSO customer " + loginInfo.SchoolId + " for purpose " + loginInfo.Purpose);
            if (loginInfo.Purpose == "gar")
            {
                // The GAR account must exist before the local row is inserted: create is tried
                // first, and a false result falls back to update.
                var gar = new GarAction();
                //  try to create an account
                if (!gar.CreateAccount(loginInfo.SchoolId, loginInfo.CreateDate, loginInfo.ExpireDate))
                {
                    Log.Info("SSO customer " + loginInfo.SchoolId + " for purpose " + loginInfo.Purpose +
                             " exists... Trying to update");

                    //  The account alread exist, so try to update
                    if (!gar.UpdateAccount(loginInfo.SchoolId, loginInfo.CreateDate, loginInfo.ExpireDate))
                    {
                        Log.Error("Create SSO customer " + loginInfo.SchoolId + " for purpose " + loginInfo.Purpose + " failed");

                        var ret = "Could not create SSO customer " + loginInfo.SchoolId;
                        // Both recognised GAR error texts map to the same school-not-found
                        // message; any other text is reported as an unknown error.
                        if (gar.ErrorMessage.Contains("L identifiant de l abonnement n existe pas"))
                        {
                            ret += ", the school does not exist on GAR";
                        }
                        else if (gar.ErrorMessage.Contains("La/Les donnee(s) est/sont inexacte(s)"))
                        {
                            ret += ", the school does not exist on GAR";
                        }
                        else
                        {
                            ret += ", Unknown error";
                        }
                        Response.StatusCode = 409;
                        Response.AddHeader("errormessage", ret);
                        return Content(ret);
                    }
                }
            }
            // Reached only when the purpose is not "gar" or GAR accepted the create or the update.
            LicenseContext.Current.Connection.Insert(loginInfo);
            Log.Info("Create SSO customer " + loginInfo.SchoolId + " for purpose " + loginInfo.Purpose + " suceeded");

            return Json(loginInfo, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult UpdateSSOCustomer(SSO_Login loginInfo)
        {
            // Normalization is repeated here because this action can be called directly, not only
            // from AddSSOCustomer.
            loginInfo.Purpose = loginInfo.Purpose.ToLower();
            loginInfo.SchoolId = loginInfo.SchoolId.ToUpper();
            loginInfo.CreateDate = loginInfo.CreateDate.ToUniversalTime();
            loginInfo.ExpireDate = loginInfo.ExpireDate.ToUniversalTime();

            Log.Info("Update SSO customer " + loginInfo.SchoolId + " for purpose " + loginInfo.Purpose);
            // Same GAR create-then-update sequence as AddSSOCustomer, followed by an update of the
            // local row instead of an insert.
            if (loginInfo.Purpose == "gar")
            {
                var gar = new GarAction();
                if (!gar.CreateAccount(loginInfo.SchoolId, loginInfo.CreateDate, loginInfo.ExpireDate))
                {
                    Log.Info("SSO customer " + loginInfo.SchoolId + " for purpose " + loginInfo.Purpose +
                             " exists... Trying to update");

                    //  The account alread exist, so try to update
                    if (!gar.UpdateAccount(loginInfo.SchoolId, loginInfo.CreateDate, loginInfo.ExpireDate))
                    {
                        Log.Error("Update SSO customer " + loginInfo.SchoolId + " for purpose " + loginInfo.Purpose + " failed");

                        var ret = "Could not create SSO customer " + loginInfo.SchoolId;
                        if (gar.ErrorMessage.Contains("L identifiant de l abonnement n existe pas"))
                        {
                            ret += ", the school does not exist on GAR";
                        }
                        else if (gar.ErrorMessage.Contains("La/Les donnee(s) est/sont inexacte(s)"))
                        {
                            ret += ", the school does not exist on GAR";
                        }
                        else
                        {
                            ret += ", Unknown error";
                        }
                        Response.StatusCode = 409;
                        Response.AddHeader("errormessage", ret);
                        return Content(ret);
                    }
                }
            }
            LicenseContext.Current.Connection.Update(loginInfo);
            Log.Info("Create SSO customer " + loginInfo.SchoolId + " for purpose " + loginInfo.Purpose + " suceeded");

            return Json(loginInfo, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult DeleteSSOCustomer(Guid Id)
        {
            SSO_Login loginInfo = LicenseContext.Current.Connection.Get<SSO_Login>(Id);

            if (loginInfo == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.NotFound);
            }

            Log.Info("Delete SSO customer " + loginInfo.SchoolId + " for purpose " + loginInfo.Purpose);

            // The lowercase "gar" comparison matches because Add and Update store Purpose
            // lowercased; the GAR account is deleted before the local row.
            if (loginInfo.Purpose == "gar")
            {
                var gar = new GarAction();
                gar.DeleteAccount(loginInfo.SchoolId);
            }

            LicenseContext.Current.Connection.Delete<SSO_Login>(Id);
            Log.Info("Delete SSO customer " + loginInfo.SchoolId + " for purpose " + loginInfo.Purpose + " suceeded");


            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        [HttpGet]
        public JsonResult GetSSOCustomer(Guid Id)
        {
            // Unlike DeleteSSOCustomer there is no 404 here; an unknown id passes null to Json.
            SSO_Login loginInfo = LicenseContext.Current.Connection.Get<SSO_Login>(Id);

            return Json(loginInfo, JsonRequestBehavior.AllowGet);
        }
    }
}
