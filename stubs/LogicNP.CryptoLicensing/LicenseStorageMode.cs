// Stand-in for LogicNP.CryptoLicensing's LicenseStorageMode.
namespace LogicNP.CryptoLicensing
{
    public enum LicenseStorageMode
    {
        ToFile
    }
}
