// Replaces the maker's library ExternalConnections.ApiPro, which can't be had: the downtime-occasion
// announcement to the ApiPro maintenance system, posted as JSON over HTTP.
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace ExternalConnections.ApiPro
{
    public class ApiProConnectionException : Exception
    {
        public ApiProConnectionException(string message) : base(message) { }
    }
}

namespace ExternalConnections.ApiPro.DowntimeOccasion.Entities
{
    public class DowntimeOccasionDTO
    {
        public int ProductionPlaceId { get; set; }
        public string ProductionPlaceName { get; set; }
        public string ExternalId { get; set; }
        public DateTime DowntimeBegin { get; set; }
        public DateTime? DowntimeEnd { get; set; }
        public string DowntimeTypeGroupName { get; set; }
        public string ExternalIdForDowntimeType { get; set; }
        public string DowntimeTypeName { get; set; }
        public string Remarks { get; set; }
        public string ImprovementSuggestion { get; set; }
        public string UserName { get; set; }
        public string ManufacturingOrder { get; set; }
        public string ManufacturingOrderOperationNo { get; set; }
        public string ArticleNumber { get; set; }
        public int DowntimeOcassion_Id { get; set; }
        public int DowntimeTimeInSeconds { get; set; }
        public bool? IsEquipmentDT { get; set; }

        public override string ToString() => JsonSerializer.Serialize(this);
    }
}

namespace ExternalConnections.ApiPro.DowntimeOccasion
{
    using ExternalConnections.ApiPro.DowntimeOccasion.Entities;

    public class SendDowntimeOccasionResponse
    {
        public bool Success { get; set; }
        public string WorkOrder_Id { get; set; }
        public string Message { get; set; }

        public override string ToString() => JsonSerializer.Serialize(this);
    }

    public class SendDowntimeOccasionMethod
    {
        public SendDowntimeOccasionMethod(string listenerUrl, DowntimeOccasionDTO data)
        {
            ListenerUrl = listenerUrl;
            Data = data;
        }

        public string ListenerUrl { get; }
        public DowntimeOccasionDTO Data { get; }
        public SendDowntimeOccasionResponse Response { get; private set; }

        /// <summary>Posts Data to the listener and reads its answer; an answer that is no response JSON counts as a
        /// failure with the HTTP status as its message. An unreachable listener throws ApiProConnectionException.</summary>
        public void Send()
        {
            try
            {
                using var client = new HttpClient();
                using var answer = client.Send(new HttpRequestMessage(HttpMethod.Post, ListenerUrl)
                {
                    Content = new StringContent(Data.ToString(), System.Text.Encoding.UTF8, "application/json")
                });
                var body = new StreamReader(answer.Content.ReadAsStream()).ReadToEnd();
                try
                {
                    Response = JsonSerializer.Deserialize<SendDowntimeOccasionResponse>(body,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (JsonException) { }
                Response ??= new SendDowntimeOccasionResponse { Message = $"HTTP {(int)answer.StatusCode} {answer.ReasonPhrase}" };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is InvalidOperationException)
            {
                throw new ApiProConnectionException($"ApiPro listener {ListenerUrl} can't be reached: {ex.Message}");
            }
        }
    }
}
