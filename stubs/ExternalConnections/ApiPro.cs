// Replaces the maker's library ExternalConnections.ApiPro, which can't be had: the downtime-occasion
// announcement to the ApiPro maintenance system.
using System;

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

        public void Send() => throw new NotImplementedException();
    }
}
