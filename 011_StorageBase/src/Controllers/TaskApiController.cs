/*
 * Web API controller for tasks. Get, Delete and Update work with JSON through TaskAction and log
 * failures through Elmah. UpdateTasks and GetTasks exchange task data as whole XML documents.
 */
using LicenseBase.Controllers;
using StorageBase.Db.Action;
using StorageBase.JSON;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Xml.Linq;
using OnlineBase.Resources.Language;

namespace StorageBase.Controllers
{
    public class TaskApiController : BaseApiController
    {
        public System.Web.Http.IHttpActionResult Get()
        {
            try
            {
                List<JSONTask> tasks = TaskAction.GetActiveTasks();
                return Ok(tasks);
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        /// <summary>
        /// Without a verb attribute, Web API maps Get and Delete by their name prefix.
        /// </summary>
        public System.Web.Http.IHttpActionResult Delete(Guid id)
        {
            try
            {
                TaskAction ta = new TaskAction(id);
                ta.Delete();

                return Ok();
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        /// <summary>
        /// With no verb attribute and no verb prefix in its name, Web API treats this action as
        /// POST. The first GetJSONTask result is discarded, and the response uses a second call
        /// made after the update.
        /// </summary>
        public System.Web.Http.IHttpActionResult Update(JSONTask task)
        {
            try
            {
                TaskAction ta = new TaskAction(task.ID);
                ta.Update(task);
                ta.GetJSONTask();

                return Ok(ta.GetJSONTask());
            }
            catch (Exception ex)
            {
                Elmah.ErrorSignal.FromCurrentContext().Raise(ex);
                return BadRequest(ErrorMessages.Unknown_error_occurred);
            }
        }

        [HttpPut]
        public async Task<String> UpdateTasks()
        {
            // The raw request body must be an XML document. These steps have no try/catch, so a
            // parse or extraction failure goes to Web API's default error handling.
            var stream = await Request.Content.ReadAsStreamAsync();
            XDocument xml = XDocument.Load(stream);
            TaskAction.ExtractTaskData(xml);
            return "Ok";
        }

        [HttpGet]
        public HttpResponseMessage GetTasks(Guid documentid)
        {
            // Returns the document's task data serialized as UTF-8 text/xml.
            XDocument taskData = TaskAction.GetTaskDataXML(documentid);

            HttpResponseMessage resp = new HttpResponseMessage();
            resp.Content = new StringContent(taskData.ToString(), Encoding.UTF8, "text/xml");
            return resp;
        }
    }
}
