// Stand-in for LogicNP.CryptoLicensing's InitWebRequestEventArgs.
using System;
using System.Net;

namespace LogicNP.CryptoLicensing
{
    public class InitWebRequestEventArgs : EventArgs
    {
        public WebRequest Request { get; set; }
    }
}
