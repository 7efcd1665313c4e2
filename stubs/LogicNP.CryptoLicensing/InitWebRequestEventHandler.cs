// Stand-in for LogicNP.CryptoLicensing's InitWebRequestEventHandler.
namespace LogicNP.CryptoLicensing
{
    public delegate void InitWebRequestEventHandler(object sender, InitWebRequestEventArgs e);
}
