using System;

using Newtonsoft.Json;

namespace Brarovo.Front.Api.PayKeeperSbp.Models.Transport.DTOs.Requests
{
    /// <summary>
    /// Base body that puts organizationId into every request derived from it.
    /// </summary>
    public class Request
    {
        [JsonProperty("organizationId")]
        public Guid OrganizationId { get; set; }

        public Request(Guid organizationId)
        { OrganizationId = organizationId; }
    }
}
