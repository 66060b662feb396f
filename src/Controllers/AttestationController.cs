/*
 * Exposes an authorized GET at api/v1/attested-document/kerberos that returns the state service's
 * Kerberos attestation info. While that info is unavailable, it returns a 503 with a failure
 * message instead.
 */
using Syteto.AgentController.Business.Services.StateService.Interfaces;
using Syteto.Common.DTO.API;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Syteto.AgentController.Controllers
{
    [Route("api/v1/attested-document")]
    public class AttestationController : ControllerBase
    {
        private readonly IStateService _stateService;

        public AttestationController(IStateService stateService)
        {
            _stateService = stateService;
        }


        [Route("kerberos")]
        [HttpGet]
        [Authorize]
        public IActionResult GetKerberosAttestationInfo()
        {
            var conf = _stateService.GetKerberosAttestationInfo();
            // A null result means attestation data isn't ready. Callers get 503, so they can
            // retry, instead of an empty 200.
            if (conf is null)
            {
                return StatusCode(StatusCodes.Status503ServiceUnavailable,
                    new GenericResponseDTO()
                    {
                        Success = false,
                        Message = "Agent Controller is not ready to attest yet."
                    });
            }

            return Ok(conf);
        }
    }
}
