/*
 * Runs a small JSON-over-HTTP service on localhost. Start opens an HttpListener and a background
 * thread that answers one request at a time. Each body is parsed into an action name and
 * parameters and raised as the BrowserCall event, and whatever the handler puts in OutputParams is
 * written back as JSON. Browser requests are filtered by their Origin header and CORS preflights
 * are answered directly. Parse and handler errors become a 400 response carrying a generic-error
 * SCMResult.
 */
using Caldania.SmartCardMaganer.SCMActions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Caldania.SmartCardMaganer
{
    /// <summary>
    /// Carries one call to the subscriber and back. The handler reads Action and Params and sets
    /// OutputParams, which becomes the response body. If no handler sets it, the body is the JSON
    /// literal null.
    /// </summary>
    public class BrowserCallEventArgs : EventArgs
    {
        public SCMActions.SCMActions Action { get; set; }

        public JObject Params { get; set; }

        public object OutputParams { get; set; }
    }

    /// <summary>
    /// Servizio su http://localhost:porta/ chiamato dalla pagina del portale:
    /// POST {"Action": "...", "Params": {...}}, risposta JSON; dal browser solo le origini in AllowedOrigins
    /// </summary>
    public class SCMManager
    {
        private readonly HttpListener _listener = new HttpListener();

        public event EventHandler<BrowserCallEventArgs> BrowserCall;

        public SCMManager(int port)
        {
            _listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            // There is a single serving thread and Answer runs synchronously on it, so one slow
            // call, such as a signature waiting on the card, holds back every later request.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            // Closing the listener makes a pending GetContext throw, which is how the serving loop
            // ends.
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // servizio fermato
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            string origin = context.Request.Headers["Origin"];
            // Requests without an Origin header, such as non-browser clients, pass this check. A
            // browser origin must equal a configured entry exactly, as a case-sensitive string
            // including scheme and port.
            if (origin != null && !Configuration.Instance.AllowedOrigins.Contains(origin))
            {
                response.StatusCode = 403; // pagina di un altro sito
                response.Close();
                return;
            }
            if (origin != null)
                response.AddHeader("Access-Control-Allow-Origin", origin);
            // A preflight gets its CORS headers and an empty 200 before any body is read, so the
            // browser can go on to send the real POST.
            if (context.Request.HttpMethod == "OPTIONS")
            {
                response.AddHeader("Access-Control-Allow-Methods", "POST, OPTIONS");
                response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                response.Close();
                return;
            }

            object output;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                // Parse throws on a body that is not a JSON object. Enum.Parse is case-sensitive
                // and throws on an unknown name or a missing Action, and each of these ends up in
                // the 400 branch.
                var call = JObject.Parse(body);
                var args = new BrowserCallEventArgs
                {
                    Action = (SCMActions.SCMActions)Enum.Parse(typeof(SCMActions.SCMActions), (string)call["Action"]),
                    Params = call["Params"] as JObject
                };
                // With no subscriber attached, output stays null and the client receives null with
                // status 200.
                BrowserCall?.Invoke(this, args);
                output = args.OutputParams;
            }
            catch (Exception ex)
            {
                App.Logger.Error(ex);
                // Exceptions from the handler also land here, so every failure, not only a
                // malformed request, is reported as 400.
                response.StatusCode = 400;
                output = new SCMResult { StatusCode = Status.GenericError, Message = ex.Message };
            }

            // Json.NET's default settings are used, so enum fields such as StatusCode are written
            // as numbers, not names.
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(output));
            response.ContentType = "application/json; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
