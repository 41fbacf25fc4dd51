// Stand-in for the ApiPro maintenance server, which can't be had: a small HTTP listener on 127.0.0.1 with a free
// port. It takes a posted downtime occasion (JSON) and answers with a work order made from it, or with a failure
// and a message when the occasion lacks what a work order needs (the machine's external id, the downtime type).
// Tests and the example start it and point the APIPRO_LISTENER_URL setting at Url.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using ExternalConnections.ApiPro.DowntimeOccasion;
using ExternalConnections.ApiPro.DowntimeOccasion.Entities;

namespace ExternalConnections.ApiPro
{
    public sealed class ApiProServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public ApiProServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        /// <summary>The occasion posted last.</summary>
        public DowntimeOccasionDTO LastOccasion { get; private set; }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; } // stopped
                Answer(context);
            }
        }

        void Answer(HttpListenerContext context)
        {
            var answer = new SendDowntimeOccasionResponse();
            try
            {
                var dto = LastOccasion = JsonSerializer.Deserialize<DowntimeOccasionDTO>(context.Request.InputStream);
                if (string.IsNullOrEmpty(dto?.ExternalId))
                    answer.Message = "The machine has no external id";
                else if (string.IsNullOrEmpty(dto.DowntimeTypeName))
                    answer.Message = "The downtime occasion has no downtime type";
                else
                    answer = new SendDowntimeOccasionResponse { Success = true, WorkOrder_Id = $"WO-{dto.ExternalId}-{dto.DowntimeOcassion_Id}" };
            }
            catch (JsonException ex)
            {
                answer.Message = "Not a downtime occasion: " + ex.Message;
            }
            context.Response.StatusCode = answer.Success ? 200 : 400;
            context.Response.ContentType = "application/json";
            JsonSerializer.Serialize(context.Response.OutputStream, answer);
            context.Response.Close();
        }

        public void Dispose() => listener.Close();
    }
}
