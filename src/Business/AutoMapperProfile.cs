using AutoMapper;

namespace Syteto.AgentController.Business;

public class AutoMapperProfile : Profile
{
}
