/*
 * Serves POST api/token, which returns an agent access token to a caller that sends a non-empty
 * X-Syteto-AgentProxy header. The state service produces the token. The controller checks the
 * header and passes through the state service's status and error body. It also logs failures and
 * counts each outcome in a Prometheus counter labelled with the agent controller id read from
 * value storage.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Syteto.AgentController.Business.Helpers;
using Syteto.AgentController.Business.Services.StateService.Interfaces;
using Syteto.AgentController.Business.Services.Storage.Interfaces;
using Syteto.Common.DTO.API;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Prometheus;
using Swashbuckle.AspNetCore.Annotations;
using ApiControllerEvents = Syteto.AgentController.Business.Helpers.LogEvents.AgentController.ApiController;

namespace Syteto.AgentController.Controllers
{
    [Route("api")]
    public class ApiController : ControllerBase
    {
        private readonly IStateService _stateService;
        private readonly IValueStorage _storage;
        private readonly ILogger<ApiController> _logger;

        // Agent Token (Token Request) Metrics
        public static readonly Counter MetricCounterTokenRequest = Prometheus.Metrics
            .CreateCounter("selrara_proxy_token_requests_total",
                "Number of Agent Controller token requests received.",
                 new[] { "AgentControllerId", "Result" });

        /// <summary>
        /// The first argument fills {Endpoint} and the nullable second fills {Message}, so a
        /// failure without an error result still logs, just with an empty message.
        /// </summary>
        private static readonly Action<ILogger, string, string?, Exception?> LOGError =
            LoggerMessage.Define<string, string?>(
                LogLevel.Error,
                EventIdGenerator.Generate<ApiControllerEvents>(ApiControllerEvents.Error),
                "Failed to invoke {Endpoint}; {Message}"
            );

        public ApiController(IStateService stateService, ILogger<ApiController> logger, IValueStorage storage)
        {
            _stateService = stateService;
            _logger = logger;
            _storage = storage;
        }

        [HttpPost]
        [Route("token")]
        [SwaggerOperation(
            OperationId = "AgentToken",
            Summary = "Obtain an access_token for the corresponding AgentProxy",
            Description = "Obtains a token for the corressponding AgentProxy. If AgentController is in Unregistered state, this endpoint returns ServiceUnavailable response."
        )]
        public async Task<IActionResult> GetTokenForAgent()
        {
            // The header's value is never read: any non-empty value lets the request through to
            // the token lookup.
            if (!Request.Headers.TryGetValue("X-Syteto-AgentProxy", out var agentHeader) ||
                Microsoft.Extensions.Primitives.StringValues.IsNullOrEmpty(agentHeader))
            {
                return BadRequest();
            }

            // The state service's status code alone decides both the HTTP response status and
            // which metric label is used.
            var result = await _stateService.GetAgentToken();

            // Any status other than 200 counts as a failure, including other 2xx codes. The status
            // and error object come back unchanged, so a 503 from the state service is returned as
            // a 503 with the same error body.
            if (result.StatusCode != HttpStatusCode.OK)
            {
                // Labels are the controller id from storage plus the result, giving each
                // controller id its own success and failure series.
                MetricCounterTokenRequest
                    .WithLabels(_storage.GetSensitiveValue("agent_controller_id"), "failure")
                    .Inc();
                LOGError(_logger, "api/token", result.ErrorResult?.Message, null);
                return StatusCode((int)result.StatusCode, result.ErrorResult);
            }

            MetricCounterTokenRequest
                .WithLabels(_storage.GetSensitiveValue("agent_controller_id"), "success")
                .Inc();
            // Only the token payload is serialized, not the wrapping result object with its status
            // code.
            return new JsonResult(result.Result);
        }
    }
}
