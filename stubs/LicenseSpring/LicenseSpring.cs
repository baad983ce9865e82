// Stand-in for the LicenseSpring SDK, which talks to a licence server that this machine cannot
// reach and that no package registry serves. It holds only the members the add-in calls. Its
// server always refuses: no key, setting, date or file makes a licence valid here.
using System;
using LicenseSpring.Scopes;

namespace LicenseSpring
{
    public class ExtendedOptions
    {
        public string LicenseFilePath { get; set; }
        public string HardwareID { get; set; }
        public bool CollectNetworkInfo { get; set; }
    }

    public class Configuration
    {
        public Configuration(string apiKey, string sharedKey, string productCode, string appName, string appVersion, ExtendedOptions extendedOptions)
        {
        }
    }

    public class LicenseSpringException : Exception
    {
        public LicenseSpringException(string message) : base(message) { }
    }

    public interface ILicense
    {
        string Key();
        DateTime StartDate();
        DateTime ValidityPeriod();
        int DaysRemaining();
        bool IsValid();
        bool IsTrial();
    }

    public interface ILicenseManager
    {
        void Initialize(Configuration configuration, object licenseStorage);
        LicenseID GetTrialLicense(string email);
        ILicense ActivateLicense(LicenseID licenseId);
        ILicense CurrentLicense();
    }

    /// <summary>
    /// One manager per process. Every request to the server is refused, so there is never a
    /// current licence.
    /// </summary>
    public class LicenseManager : ILicenseManager
    {
        private static readonly LicenseManager instance = new LicenseManager();

        public static ILicenseManager GetInstance() => instance;

        public void Initialize(Configuration configuration, object licenseStorage)
        {
        }

        public LicenseID GetTrialLicense(string email) => throw Refused();

        public ILicense ActivateLicense(LicenseID licenseId) => throw Refused();

        public ILicense CurrentLicense() => null;

        private static LicenseSpringException Refused() => new LicenseSpringException("The license server refused the request.");
    }
}

namespace LicenseSpring.Scopes
{
    public class LicenseID
    {
        public string Key { get; private set; }
        public string User { get; private set; }

        public static LicenseID FromKey(string key) => new LicenseID { Key = key };

        public bool IsEmpty() => string.IsNullOrEmpty(Key) && string.IsNullOrEmpty(User);
    }
}
