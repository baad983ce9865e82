/*
 * Builds a LicenseSpring Configuration from the fixed key, product and app fields below, plus
 * extended options from CreateExtendedOptions; each call makes a new Configuration and options
 * object.
 */
using LicenseSpring;
using System.Net.Http;

namespace ExternalEventsWPF
{
    internal static class LSConfig
    {
        // Change your configuration here
        private static readonly string ApiKey = "YOUR_API_KEY";
        private static readonly string SharedKey = "YOUR_SHARED_KEY";
        private static readonly string ProductCode = "YOUR_PRODUCT_CODE";
        private static readonly string AppName = "AvoidMEPClashes";
        private static readonly string AppVersion = "1";

        public static Configuration CreateConfiguration()
        {
            // Arguments go in the constructor's positional order: API key, shared key, product
            // code, app name, app version, then options.
            var config = new Configuration(
                ApiKey,
                SharedKey,
                ProductCode,
                AppName,
                AppVersion,
                CreateExtendedOptions()
            );

            return config;
        }

        private static ExtendedOptions CreateExtendedOptions()
        {
            var options = new ExtendedOptions();
           options.LicenseFilePath = null;
           options.HardwareID = "";
            
            // Asks the library to collect network information.
            options.CollectNetworkInfo = true;
            return options;
        }
    }
}
