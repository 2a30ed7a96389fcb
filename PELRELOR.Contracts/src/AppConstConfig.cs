/*
 * Holds one compile-time constant: the service base URL, ending in a slash.
 */
namespace PELRELOR.Contracts
{
    public class AppConstConfig
    {
        public const string BaseUrl = "https://product.example/";
    }
}
