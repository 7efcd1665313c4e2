// Stand-in for LogicNP.CryptoLicensing's CryptoLicense. It stores and loads the licence code in
// its file for real, but it cannot verify a licence and its licence service always refuses: no
// code is ever valid, none is an evaluation licence, and ping and deactivation fail.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LogicNP.CryptoLicensing
{
    public class CryptoLicense
    {
        public string LicenseCode { get; set; }
        public string ValidationKey { get; set; }
        public string LicenseServiceURL { get; set; }
        public LicenseStorageMode StorageMode { get; set; }
        public string FileStoragePath { get; set; }

        public event InitWebRequestEventHandler OnInitWebRequest;

        /// <summary>
        /// Reads the licence code from FileStoragePath; false when there is no file.
        /// </summary>
        public bool Load()
        {
            if (string.IsNullOrEmpty(FileStoragePath) || !File.Exists(FileStoragePath))
                return false;
            LicenseCode = File.ReadAllText(FileStoragePath).Trim();
            return true;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileStoragePath));
            File.WriteAllText(FileStoragePath, LicenseCode ?? "");
        }

        /// <summary>
        /// The stand-in holds no way to verify a signature, so no code verifies.
        /// </summary>
        public bool ValidateSignature()
        {
            return false;
        }

        public LicenseStatus Status
        {
            get { return ValidateSignature() ? LicenseStatus.Valid : LicenseStatus.InvalidSignature; }
        }

        public Exception GetStatusException(LicenseStatus status)
        {
            if (status != Status || status == LicenseStatus.Valid)
                return null;
            return new InvalidOperationException("The licence code could not be verified against the validation key");
        }

        /// <summary>
        /// A code for this machine, the same on every call.
        /// </summary>
        public string GetLocalMachineCodeAsString()
        {
            using (var sha = SHA1.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)));
            }
        }

        /// <summary>
        /// Prepares a request to the licence service, then reports that the service refused it.
        /// </summary>
        public Exception PingLicenseService()
        {
            try
            {
                var request = WebRequest.Create(LicenseServiceURL);
                OnInitWebRequest?.Invoke(this, new InitWebRequestEventArgs { Request = request });
            }
            catch (Exception ex)
            {
                return ex;
            }
            return new WebException("The licence service refused the request");
        }

        public string Deactivate()
        {
            throw new WebException("The licence service refused to deactivate the licence");
        }

        public bool IsEvaluationLicense()
        {
            return false;
        }

        public bool IsEvaluationExpired()
        {
            return false;
        }

        // What a verified licence would carry; an unverified one carries none of it.
        public string UserData { get { return ""; } }
        public string ID { get { return ""; } }
        public short MaxActivations { get { return 0; } }
        public DateTime DateGenerated { get { return DateTime.MinValue; } }
        public bool HasDateExpires { get { return false; } }
        public DateTime DateExpires { get { return DateTime.MinValue; } }
        public bool HasMaxUniqueUsageDays { get { return false; } }
        public short MaxUniqueUsageDays { get { return 0; } }
        public bool HasMaxUsageDays { get { return false; } }
        public short MaxUsageDays { get { return 0; } }
        public bool HasMaxRuntime { get { return false; } }
        public int MaxRuntime { get { return 0; } }
        public int CurrentCumulativeRuntime { get { return 0; } }
        public int RemainingUsageDays { get { return 0; } }
    }
}
