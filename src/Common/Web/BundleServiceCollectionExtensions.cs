/*
 * Registers the given callback for BundleOptions with the options system and does nothing else.
 */
namespace Syteto.Common.Web;

public static class BundleServiceCollectionExtensions
{
    public static IServiceCollection AddBundles(this IServiceCollection services, Action<BundleOptions> configure) =>
        services.Configure(configure);
}
