namespace Syteto.AgentController.Business.Helpers;

public static class EventIdGenerator
{
    public static EventId Generate<T>(T value) where T : struct, Enum =>
        new(Convert.ToInt32(value), $"{typeof(T).Name}.{value}");
}
