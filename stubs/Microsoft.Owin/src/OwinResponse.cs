// Stand-in for the Microsoft.Owin package (Katana), written for this project: the response side of
// the OWIN environment (owin.Response* keys and server.OnSendingHeaders).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin
{
    public interface IOwinResponse
    {
        IDictionary<string, object> Environment { get; }
        IOwinContext Context { get; }
        int StatusCode { get; set; }
        string ContentType { get; set; }
        IHeaderDictionary Headers { get; }
        ResponseCookieCollection Cookies { get; }
        Stream Body { get; set; }
        void Redirect(string location);
        void OnSendingHeaders(Action<object> callback, object state);
        void Write(string text);
        Task WriteAsync(string text);
    }

    public class OwinResponse : IOwinResponse
    {
        public OwinResponse(IDictionary<string, object> environment)
        {
            Environment = environment;
        }

        public IDictionary<string, object> Environment { get; private set; }
        public IOwinContext Context { get { return new OwinContext(Environment); } }

        public int StatusCode
        {
            get { object value; return Environment.TryGetValue("owin.ResponseStatusCode", out value) && value != null ? (int)value : 200; }
            set { Environment["owin.ResponseStatusCode"] = value; }
        }

        public string ContentType { get { return Headers.Get("Content-Type"); } set { Headers.Set("Content-Type", value); } }
        public IHeaderDictionary Headers { get { return new HeaderDictionary((IDictionary<string, string[]>)Environment["owin.ResponseHeaders"]); } }
        public ResponseCookieCollection Cookies { get { return new ResponseCookieCollection(Headers); } }
        public Stream Body { get { return (Stream)Environment["owin.ResponseBody"]; } set { Environment["owin.ResponseBody"] = value; } }

        public void Redirect(string location)
        {
            StatusCode = 302;
            Headers.Set("Location", location);
        }

        public void OnSendingHeaders(Action<object> callback, object state)
        {
            object register;
            if (!Environment.TryGetValue("server.OnSendingHeaders", out register) || !(register is Action<Action<object>, object>))
                throw new NotSupportedException("The OWIN host does not support server.OnSendingHeaders.");
            ((Action<Action<object>, object>)register)(callback, state);
        }

        public void Write(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            Body.Write(data, 0, data.Length);
        }

        // Written synchronously on the calling thread: the System.Web host's output stream is not meant
        // to be written from another thread.
        public Task WriteAsync(string text)
        {
            // Katana's WriteAsync passes the bytes to Body.WriteAsync and returns that task; here
            // the write has already finished when the completed task is returned.
            Write(text);
            return Task.FromResult(0);
        }
    }
}
