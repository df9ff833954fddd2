// A stand-in for SingleTouch's STP API gateway: it takes the pay events that STPSend posts to .../api/STPEvent,
// checks the few fields it needs, and answers in the shape of stpResponse. It files nothing with the ATO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace STPApi
{
    /// <summary>
    /// Start opens the listener and runs Serve on the thread pool, which awaits each request and
    /// answers it before taking the next, so requests are handled one at a time; Dispose closes the
    /// listener, and that ends the loop. Answer gives 404 to anything but a POST whose path ends in
    /// /api/STPEvent. It gives 401 when there is no non-blank bearer token, and the token's value
    /// is never checked. Otherwise it gives 400 with every failure Check found, or 200 with one
    /// summary line per event, joined with &lt;br/&gt; into LogMessages.
    /// </summary>
    public class StpApiServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Action<string> log;

        public StpApiServer(string prefix, Action<string> log)
        {
            listener.Prefixes.Add(prefix);
            this.log = log;
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string authorization = request.Headers["Authorization"] ?? "";
            int status;
            List<string> lines;

            if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.TrimEnd('/').EndsWith("/api/STPEvent", StringComparison.OrdinalIgnoreCase))
                (status, lines) = (404, new List<string> { "Only POST .../api/STPEvent is served." });
            else if (!authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim() == "")
                (status, lines) = (401, new List<string> { "An Authorization: Bearer <token> header is required." });
            else
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    (status, lines) = Check(reader.ReadToEnd());

            string logMessages = string.Join("<br/>", lines);
            // Relaxed escaping keeps "<br/>" as it is, for the library replaces it in the raw body.
            byte[] body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { StatusCode = status, LogMessages = logMessages, InfoMessages = "" },
                new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            log($"{request.HttpMethod} {request.Url.AbsolutePath} {status}: {string.Join(" | ", lines)}");
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static (int, List<string>) Check(string body)
        {
            JsonElement events;
            try
            {
                events = JsonDocument.Parse(body).RootElement;
            }
            catch (JsonException)
            {
                events = default;
            }
            if (events.ValueKind != JsonValueKind.Array || events.GetArrayLength() == 0)
                return (400, new List<string> { "The body is not a non-empty JSON array of pay events." });

            var failures = new List<string>();
            var accepted = new List<string>();
            int eventNumber = 0;
            foreach (JsonElement stpEvent in events.EnumerateArray())
            {
                string eventName = $"Event {++eventNumber} (PayrollTrxID {Text(stpEvent, "PayrollTrxID")})";
                if (Text(stpEvent, "OrgABN") == null)
                    failures.Add($"{eventName}: OrgABN is missing.");

                JsonElement payees = Property(stpEvent, "EventRecords");
                int payeeCount = payees.ValueKind == JsonValueKind.Array ? payees.GetArrayLength() : 0;
                if (payeeCount == 0)
                    failures.Add($"{eventName}: it has no EventRecords.");

                int payeeNumber = 0;
                for (int i = 0; i < payeeCount; i++)
                {
                    JsonElement payee = payees[i];
                    string payeeName = $"{eventName}, payee {++payeeNumber} ({Text(payee, "PayeePayrollID")})";
                    if (Text(payee, "PayeePayrollID") == null)
                        failures.Add($"{payeeName}: PayeePayrollID is missing.");
                    if (Text(payee, "PayeeTFN") == null && Text(payee, "ContractorABN") == null)
                        failures.Add($"{payeeName}: it has neither a PayeeTFN nor a ContractorABN.");
                }

                accepted.Add($"PayrollTrxID {Text(stpEvent, "PayrollTrxID")}: OrgABN {Text(stpEvent, "OrgABN")}, OrgName {Text(stpEvent, "OrgName")}, "
                             + $"{payeeCount} payees, W1 {Property(stpEvent, "EmployerPeriodW1")}, W2 {Property(stpEvent, "EmployerPeriodW2")}");
            }
            return failures.Count > 0 ? (400, failures) : (200, accepted);
        }

        private static JsonElement Property(JsonElement element, string name)
        {
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out JsonElement value) ? value : default;
        }

        private static string Text(JsonElement element, string name)
        {
            JsonElement value = Property(element, name);
            return value.ValueKind == JsonValueKind.String && value.GetString().Trim() != "" ? value.GetString() : null;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            using (var server = new StpApiServer(prefix, Console.WriteLine))
            {
                server.Start();
                Console.WriteLine($"STP API stand-in listening on {prefix}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
