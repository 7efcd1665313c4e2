// Stand-in for LogicNP.CryptoLicensing's LicenseStatus.
namespace LogicNP.CryptoLicensing
{
    public enum LicenseStatus
    {
        Valid,
        InvalidSignature,
        GenericFailure,
        ActivationFailed
    }
}
