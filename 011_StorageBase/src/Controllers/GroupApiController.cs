/*
 * Web API controller for user groups. It lists the groups of the caller's customer, imports group
 * data from an uploaded CSV, and creates, renames, changes members of and deletes groups. The CRUD
 * actions wrap GroupAction and return the group JSON read back from the same instance, logging
 * unexpected errors through Elmah. The two import actions store the multipart upload in the temp
 * folder and decode the first file as UTF-8. They return whatever string ParseCSVFile produces, or
 * a 400 carrying the parser's exception message.
 */
using LicenseBase.Controllers;
using StorageBase.Db.Action;
using StorageBase.JSON;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web;
using LicenseBase.Db.Action;
using OnlineBase.Resources.Language;

namespace StorageBase.Controllers
{
    public class GroupApiController : BaseApiController
    {
        //Gets the liste of groups user has access to
        [HttpGet]
        [Authorize]
        [OverrideAuthorization]
        public System.Web.Http.IHttpActionResult Get()
        {
            try
            {
                IList<JSONGroup> ret = GroupAction.GetGrupsForMyCustomer();
                return Ok(ret);
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        [HttpPost]
        [Authorize]
        public async Task<HttpResponseMessage> Import()
        {
            //open a file and get filecontets to paste to a string
            var provider = new MultipartFormDataStreamProvider(Path.GetTempPath());
            // The provider writes each uploaded part to a file under the system temp path;
            // FileData[0] below reads only the first file.
            await Request.Content.ReadAsMultipartAsync(provider);
            String fileContent = null;
            using (FileStream fs = System.IO.File.OpenRead(provider.FileData[0].LocalFileName))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                // The whole file is read in one call, with its length cast to Int32.
                byte[] content = reader.ReadBytes((Int32)fs.Length);
                fileContent = System.Text.Encoding.UTF8.GetString(content);
                try
                {

                    // Parse errors go back to the client as a 400 with the exception message and
                    // are not logged to Elmah.
                    fileContent = GroupAction.ParseCSVFile(fileContent);

                }
                catch(Exception ex)
                {
                    return Request.CreateErrorResponse(HttpStatusCode.BadRequest, ex.Message);
                }
            }

            return Request.CreateResponse(HttpStatusCode.OK, fileContent);
        }

        [HttpPost]
        [Authorize]
        public async Task<HttpResponseMessage> ImportMVO()
        {
            //open a file and get filecontets to paste to a string
            var provider = new MultipartFormDataStreamProvider(Path.GetTempPath());
            await Request.Content.ReadAsMultipartAsync(provider);
            String fileContent = null;
            using (FileStream fs = System.IO.File.OpenRead(provider.FileData[0].LocalFileName))
            using (BinaryReader reader = new BinaryReader(fs))
            {
                byte[] content = reader.ReadBytes((Int32)fs.Length);
                fileContent = System.Text.Encoding.UTF8.GetString(content);
                try
                {
                    // Same flow as Import, except ParseCSVFile receives true as its second
                    // argument.
                    fileContent = GroupAction.ParseCSVFile(fileContent, true);
                }
                catch (Exception ex)
                {
                    return Request.CreateErrorResponse(HttpStatusCode.BadRequest, ex.Message);
                }
            }
            return Request.CreateResponse(HttpStatusCode.OK, fileContent);
        }


        [HttpPost]
        [Authorize]
        public System.Web.Http.IHttpActionResult Create(JSONGroup group)
        {
            try
            {
                // Only the posted Name is used to create the group.
                JSONGroup newgroup = GroupAction.CreateNewGroup(group.Name);
                return Ok(newgroup);
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        [HttpPost]
        [Authorize]
        public System.Web.Http.IHttpActionResult Rename(JSONGroup group)
        {
            try
            {
                GroupAction gaction = new GroupAction(group.Id);
                gaction.Rename(group.Name);
                return Ok(gaction.GetJsonGroup());
            }
            catch (Exception ex)
            {
                // Any SqlException during rename is answered with an empty 400 and an exposed
                // errorcode header of nametaken, without logging.
                if (ex is SqlException)
                {
                    HttpContext.Current.Response.AppendHeader("Access-Control-Expose-Headers", "errorcode");
                    HttpContext.Current.Response.AppendHeader("errorcode", "nametaken");
                    return BadRequest();
                }
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        [HttpPost]
        [Authorize]
        public System.Web.Http.IHttpActionResult AddUsers(JSONGroup group)
        {
            try
            {
                GroupAction gaction = new GroupAction(group.Id);
                // UserIds from the posted group are added, then the group JSON is read from the
                // same instance.
                gaction.AddUsers(group.UserIds);
                return Ok(gaction.GetJsonGroup());
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        [HttpPost]
        [Authorize]
        public System.Web.Http.IHttpActionResult RemoveUsers(JSONGroup group)
        {
            try
            {
                GroupAction gaction = new GroupAction(group.Id);
                // Mirrors AddUsers, removing the posted UserIds instead.
                gaction.RemoveUsers(group.UserIds);
                return Ok(gaction.GetJsonGroup());
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        [HttpPost]
        [Authorize]
        public System.Web.Http.IHttpActionResult Delete(JSONGroup group)
        {
            try
            {
                GroupAction gaction = new GroupAction(group.Id);
                gaction.Delete();
                // Success returns an empty 200 with no group data.
                return Ok();
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }


    }
   
}
