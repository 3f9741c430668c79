// A stand-in for the Postal package (Postal.Email), written for this project: a mail built from a view name
// with dynamic members (To, From, Subject, view data). Send renders ~/Views/Emails/<view>.cshtml with MVC's
// view engine (inside a request or without one), takes the header lines (To, From, Subject) up to the first
// blank line, and sends the rest as the HTML body with System.Net.Mail, as the site's smtp section says.
using System;
using System.Configuration;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;

namespace Postal
{
    public class Email : DynamicObject
    {
        public string ViewName { get; private set; }
        public ViewDataDictionary ViewData { get; }

        public Email(string viewName)
        {
            ViewName = viewName;
            ViewData = new ViewDataDictionary(this);
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            ViewData[binder.Name] = value;
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            ViewData.TryGetValue(binder.Name, out result);
            return true;
        }

        public void Send()
        {
            var message = new MailMessage { IsBodyHtml = true };
            using (var reader = new StringReader(Render()))
            {
                string line;
                while (!string.IsNullOrWhiteSpace(line = reader.ReadLine()))
                {
                    int colon = line.IndexOf(':');
                    if (colon < 0) continue;
                    string value = WebUtility.HtmlDecode(line.Substring(colon + 1).Trim());
                    if (value.Length == 0) continue;
                    switch (line.Substring(0, colon).Trim().ToLowerInvariant())
                    {
                        case "to": message.To.Add(value); break;
                        case "from": message.From = new MailAddress(value); break;
                        case "subject": message.Subject = value; break;
                    }
                }
                message.Body = reader.ReadToEnd();
            }

            using (message)
            using (var client = new SmtpClient())
            {
                // Mono's SmtpClient does not take the delivery method and pickup folder from the config.
                var smtp = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
                if (smtp != null && message.From == null && !string.IsNullOrEmpty(smtp.From)) message.From = new MailAddress(smtp.From);
                if (smtp != null && smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    string folder = smtp.SpecifiedPickupDirectory.PickupDirectoryLocation;
                    if (!Path.IsPathRooted(folder)) folder = HostingEnvironment.MapPath("~/" + folder.TrimStart('~', '/')) ?? Path.GetFullPath(folder);
                    client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    client.PickupDirectoryLocation = folder;
                }
                client.Send(message);
            }
        }

        // The view with this mail as its model and view data; outside a request (cron job, background thread)
        // over an empty request of the site that stands as the current one while the view is found and rendered.
        string Render()
        {
            bool outside = HttpContext.Current == null;
            if (outside) HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
            try
            {
                var route = new RouteData();
                route.Values["controller"] = "Emails";
                var context = new ControllerContext(new HttpContextWrapper(HttpContext.Current), route, new Mailer());
                string path = "~/Views/Emails/" + ViewName.Replace('\\', '/') + ".cshtml";
                var view = ViewEngines.Engines.FindPartialView(context, path).View;
                if (view == null) throw new InvalidOperationException("No email view " + path);
                using (var writer = new StringWriter())
                {
                    view.Render(new ViewContext(context, view, ViewData, new TempDataDictionary(), writer), writer);
                    return writer.ToString();
                }
            }
            finally
            {
                if (outside) HttpContext.Current = null;
            }
        }

        class Mailer : ControllerBase
        {
            protected override void ExecuteCore() { }
        }
    }
}
