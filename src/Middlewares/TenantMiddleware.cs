/*
 * Middleware that reads the tenant id from the agent controller helper and attaches it to every
 * log entry written during the request. While no tenant id exists, it answers 503 to any request
 * outside the excluded path prefixes. This leaves the API, tenant setup and sign-in flows
 * reachable before a tenant is set. After the rest of the pipeline runs, 404 and 401 responses
 * that haven't started are given a JSON body. Any exception is logged, with an extra TLS hint for
 * the two OpenSSL interop exception types, and becomes a JSON 500 if the response can still be
 * written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Syteto.AgentController.Business.Helpers;
using Syteto.AgentController.Business.Helpers.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Serilog.Context;
using TenantMiddlewareEvents = Syteto.AgentController.Business.Helpers.LogEvents.AgentController.TenantMiddleware;

namespace Syteto.AgentController.Middlewares
{
    public class TenantMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IAgentControllerHelper _agentControllerHelper;
        private readonly ILogger<TenantMiddleware> _logger;

        /// <summary>
        /// These are matched by path segment, so /api covers /api/token but not /apis. Requests
        /// under these prefixes skip the missing-tenant check.
        /// </summary>
        private static readonly List<string> _excludedPaths = new() { "/api", "/Account/Tenant", "/signin-oidc", "/signout-callback-oidc" };

        private static readonly Action<ILogger, Exception?> LOGInvokeFailed =
            LoggerMessage.Define(
                LogLevel.Error,
                EventIdGenerator.Generate<TenantMiddlewareEvents>(TenantMiddlewareEvents.InvokeFailed),
                "Failed to Invoke TenantMiddleware due to exception: "
            );
        private static readonly Action<ILogger, Exception?> LOGSSLException =
            LoggerMessage.Define(
                LogLevel.Error,
                EventIdGenerator.Generate<TenantMiddlewareEvents>(TenantMiddlewareEvents.SSLException),
                "Please check the TLS configuration for the Agent Controller and Agent Proxy. The following exception occurred:"
            );

        public TenantMiddleware(IAgentControllerHelper agentControllerHelper, ILogger<TenantMiddleware> logger, RequestDelegate next)
        {
            _agentControllerHelper = agentControllerHelper;
            _logger = logger;
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // Declared before the try so the catch can still tag its log entry with whatever was
            // read. It stays empty if GetTenantId itself threw.
            string tenantId = string.Empty;

            try
            {
                tenantId = _agentControllerHelper.GetTenantId();

                using (LogContext.PushProperty("TenantId", tenantId))
                {
                    // With no tenant id, /api/token continues down the pipeline, but /Home gets a
                    // 503 "Not Available." body and later middleware never runs.
                    if (string.IsNullOrEmpty(tenantId) && !_excludedPaths.Any(x => context.Request.Path.StartsWithSegments(x)))
                    {
                        await GenerateErrorOutput(context, StatusCodes.Status503ServiceUnavailable, "Not Available.");
                        return;
                    }

                    await _next(context);

                    // Only responses whose headers haven't been sent can be rewritten. A 404 whose
                    // body was already written is left alone, and every other status code passes
                    // through unchanged.
                    if (!context.Response.HasStarted)
                    {
                        switch (context.Response.StatusCode)
                        {
                            case StatusCodes.Status404NotFound:
                                await GenerateErrorOutput(context, StatusCodes.Status404NotFound, "Content Not Found.");
                                break;
                            case StatusCodes.Status401Unauthorized:
                                await GenerateErrorOutput(context, StatusCodes.Status401Unauthorized, "Not Authorized.");
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                using (LogContext.PushProperty("TenantId", tenantId))
                {
                    LOGInvokeFailed(_logger, ex);
                }

                // Check for Open SSL exceptions commonly seen when the TLS negotiation fails between Agent Proxies and Agent Controller.
                // Log details regarding potential TLS issues so they can more easily be seen by users.
                if (ex.GetType().FullName == "Interop+OpenSsl+SslException" || ex.GetType().FullName == "Interop+Crypto+OpenSslCryptographicException")
                {
                    LOGSSLException(_logger, ex);
                }

                // If the failing handler had already begun writing the response, the status can no
                // longer change, so the exception is only logged.
                if (!context.Response.HasStarted)
                {
                    await GenerateErrorOutput(context, StatusCodes.Status500InternalServerError, "Exception thrown.");
                }
            }
        }

        /// <summary>
        /// Content type and status are set before writing because both must be in place before the
        /// body starts. The body carries statusCode and message fields, e.g.
        /// {"statusCode":503,"message":"Not Available."}.
        /// </summary>
        private static async Task GenerateErrorOutput(HttpContext context, int statusCode, string message)
        {
            context.Response.ContentType = "application/json";
            context.Response.StatusCode = statusCode;

            await context.Response.WriteAsync(JsonSerializer.Serialize(new { statusCode, message }));
        }
    }
}
