/*
 * Holds one flag, set through the callback given to AddBundles.
 */
namespace Syteto.Common.Web;

public class BundleOptions
{
    public bool AppendVersion { get; set; }
}
