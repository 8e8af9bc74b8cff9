/*
 * Nested records give the shapes of JSON bodies that DeploymentService reads with
 * System.Text.Json: Power BI refresh status and history, model definition parts, and a paged list
 * of item connections.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging.Abstractions;
using AldaNo.Core.Models;
using AldaNo.Core.Services.Interfaces;

namespace AldaNo.Core.Services
{
    public partial class DeploymentService : IDeploymentService
    {
        private partial record LroErrorDto;

        private record PowerBIRefreshStatusDto(string Status, string? ServiceExceptionJson, List<RefreshMessage> Messages);

        /// <summary>
        /// Unlike its sibling records this one is internal, so other types in the assembly can use
        /// the refresh messages.
        /// </summary>
        internal record RefreshMessage(string Code, string Message, string Type);

        private record PowerBIRefreshHistoryDto(List<PowerBIRefreshEntryDto> Value);

        private record PowerBIRefreshEntryDto(string Status, DateTimeOffset? StartTime, string? ServiceExceptionJson);

        private record ModelDefinitionResponseDto(ModelDefinitionDto Definition);

        /// <summary>
        /// JsonPropertyName pins the lowercase JSON names here, so these fields bind whatever case
        /// matching the serializer options use, while unattributed records depend on those options.
        /// </summary>
        private record ModelDefinitionDto(
            [property: JsonPropertyName("parts")] List<ModelDefinitionPartDto> Parts);

        private record ModelDefinitionPartDto(
            [property: JsonPropertyName("path")] string Path,
            [property: JsonPropertyName("payload")] string Payload,
            [property: JsonPropertyName("payloadType")] string PayloadType);

        /// <summary>
        /// Both continuation fields are nullable, so a response that omits them still deserializes.
        /// </summary>
        private record ItemConnectionsResponseDto(
            [property: JsonPropertyName("value")] List<ItemConnectionDto> Value,
            [property: JsonPropertyName("continuationToken")] string? ContinuationToken,
            [property: JsonPropertyName("continuationUri")] string? ContinuationUri);

        private partial record ItemConnectionDto(
            string? ConnectivityType,
            string? DisplayName,
            Guid? Id,
            Guid? GatewayId,
            ConnectionDetailsDto? ConnectionDetails);
    }
}
