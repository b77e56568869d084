// Stand-in for the MAPS licence service. It always refuses: no licence option is ever activated here.
namespace Maps.Licensing.Interfaces
{
    public enum LicenseOptionName
    {
        Microscope,
        Advanced,
    }

    public interface ILicense
    {
        bool IsActivated { get; }
    }

    public interface ILicenseService
    {
        ILicense GetLicense(LicenseOptionName option);
    }

    public class LicenseService : ILicenseService
    {
        public ILicense GetLicense(LicenseOptionName option) => new RefusedLicense();

        private class RefusedLicense : ILicense
        {
            public bool IsActivated => false;
        }
    }
}
