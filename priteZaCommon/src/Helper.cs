using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace priteZaCommon
{
    /// <summary>
    /// Shared helpers of the service and its clients. It is an abstract class rather than a
    /// static one so that quaviRel.Helper, which hides this name inside the service's namespace,
    /// can derive from it and pass these members on.
    /// </summary>
    public abstract class Helper
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private const long BytesPerMb = 1024 * 1024;

        public const string AppTitleSingleWord = "PriteZa";

        /// <summary>
        /// How much a database health check runs: the standard checks, or only those about
        /// blocking.
        /// </summary>
        public enum DbHealthcheckMode
        {
            Standard,
            Blocking
        }

        protected Helper()
        {
        }

        /// <summary>
        /// Builds an IndexPhysicalStat from a row of the fragmentation query in Indexes.
        /// </summary>
        public static DTO.Sql.IndexPhysicalStat CreateIPSFromRow(DataRow row)
        {
            return new DTO.Sql.IndexPhysicalStat
            {
                TableName = row["table_name"].ToString(),
                IndexName = row["index_name"].ToString(),
                Schema = row["schema_name"].ToString(),
                IndexType = row["index_type_desc"].ToString(),
                AvgFragmentationPc = Convert.ToDouble(row["avg_frag_pc"]),
                FragmentCount = Convert.ToInt64(row["fragment_count"]),
                PageCount = Convert.ToInt64(row["page_count"]),
                SizeMb = Convert.ToDecimal(row["size_mb"]),
                StatsUpdated = row["stats_updated"].ToString(),
                StatsAgeHours = Convert.ToInt32(row["stats_age_hours"]),
                FillFactor = Convert.ToByte(row["fill_factor"]),
                TotalReadOps = Convert.ToInt64(row["total_read_ops"])
            };
        }

        /// <summary>
        /// The text as it is when isOk is true, otherwise wrapped in a red HTML span.
        /// </summary>
        public static string ConditionallyColourHtmlRed(string text, bool isOk)
        {
            if (isOk)
            {
                return text;
            }
            return "<span style=\"color:red\">" + text + "</span>";
        }

        /// <summary>
        /// The process's private memory in whole megabytes, as digits only (so double.Parse reads
        /// it in any culture).
        /// </summary>
        public static string GetCurrentMb()
        {
            long bytes;
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    bytes = process.PrivateMemorySize64;
                    if (bytes <= 0)
                    {
                        bytes = process.WorkingSet64;
                    }
                }
            }
            catch (Exception)
            {
                bytes = GC.GetTotalMemory(false);
            }
            return (bytes / BytesPerMb).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The managed heap, working set, private memory and garbage collection counts of this
        /// process, on one line.
        /// </summary>
        public static string GetMemoryDetail()
        {
            using (var process = Process.GetCurrentProcess())
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "Managed: {0}Mb, WorkingSet: {1}Mb, Private: {2}Mb, Collections gen0/1/2: {3}/{4}/{5}",
                    GC.GetTotalMemory(false) / BytesPerMb,
                    process.WorkingSet64 / BytesPerMb,
                    process.PrivateMemorySize64 / BytesPerMb,
                    GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));
            }
        }

        /// <summary>
        /// The name of the method that calls this one. For an async method it is the method's own
        /// name, not the MoveNext of the state machine the compiler makes for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetCurrentMethod()
        {
            var method = new StackTrace().GetFrame(1)?.GetMethod();
            if (method == null)
            {
                return "";
            }
            // The state machine of an async method M is a nested type named "<M>d__N".
            var declaringType = method.DeclaringType;
            if (method.Name == "MoveNext" && declaringType != null && declaringType.Name.StartsWith("<"))
            {
                int end = declaringType.Name.IndexOf('>');
                if (end > 1)
                {
                    return declaringType.Name.Substring(1, end - 1);
                }
            }
            return method.Name;
        }

        /// <summary>
        /// Type, message and stack trace of the exception and of each inner exception.
        /// </summary>
        public static string GetFormattedExceptionString(Exception ex)
        {
            var sb = new StringBuilder();
            int depth = 0;
            for (var e = ex; e != null; e = e.InnerException, depth++)
            {
                if (depth > 0)
                {
                    sb.AppendLine("--- Inner exception " + depth + " ---");
                }
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    sb.AppendLine(e.StackTrace);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// The InstanceType named by name, in any letter case and any of its spellings (e.g.
        /// "SqlServer", "AzureSql", "MySql", "Postgres"). Throws on an unknown name.
        /// </summary>
        public static InstanceType GetInstanceTypeFromInstanceTypeName(string name)
        {
            return (InstanceType)Enum.Parse(typeof(InstanceType), name, true);
        }

        /// <summary>
        /// A readable name of the operating system, e.g. "Windows Server 2019 Standard" or
        /// "Debian GNU/Linux 12 (bookworm)".
        /// </summary>
        public static string GetOSFriendlyName()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        var productName = key?.GetValue("ProductName") as string;
                        if (!string.IsNullOrEmpty(productName))
                        {
                            return productName;
                        }
                    }
                }
                else if (File.Exists("/etc/os-release"))
                {
                    var prettyName = File.ReadAllLines("/etc/os-release")
                        .FirstOrDefault(line => line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
                    if (prettyName != null)
                    {
                        return prettyName.Substring("PRETTY_NAME=".Length).Trim('"');
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "GetOSFriendlyName");
            }
            return Environment.OSVersion.ToString();
        }

        /// <summary>
        /// The path of a file in the template folder beside the running program (whose base
        /// folder may be given with or without a final separator).
        /// </summary>
        public static string GetTemplateFilePath(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "template", fileName);
        }

        /// <summary>
        /// Lets every local user change the file (on Windows, full control for BUILTIN\Users; on
        /// other systems the read-only attribute is cleared). Failures are only logged.
        /// </summary>
        public static void GrantFileAccess(string path)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    var security = File.GetAccessControl(path);
                    var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                    security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.FullControl, AccessControlType.Allow));
                    File.SetAccessControl(path, security);
                }
                else
                {
                    var attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Could not grant access to " + path);
            }
        }

        /// <summary>
        /// Reads a whole text file that another process may hold open for writing, such as a live
        /// log.
        /// </summary>
        public static string ReadAllFileTextReadOnly(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The text without the characters XML 1.0 does not allow (most control characters and
        /// unpaired surrogates). Null stays null.
        /// </summary>
        public static string RemoveInvalidXMLChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (XmlConvert.IsXmlChar(c))
                {
                    sb.Append(c);
                }
                else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], c))
                {
                    sb.Append(c);
                    sb.Append(text[i + 1]);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes obj with a DataContractSerializer, as WCF would send it, to XML that must hold
        /// only valid XML characters, and reads it back. Returns the exception that stopped the
        /// round trip, or null when it worked. With logFailure the failure is also logged.
        /// </summary>
        public static Exception TestSerialization<T>(T obj, bool logFailure = false)
        {
            try
            {
                var serializer = new DataContractSerializer(typeof(T));
                using (var stream = new MemoryStream())
                {
                    using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { CheckCharacters = true }))
                    {
                        serializer.WriteObject(writer, obj);
                    }
                    stream.Position = 0;
                    using (var reader = XmlReader.Create(stream, new XmlReaderSettings { CheckCharacters = true }))
                    {
                        serializer.ReadObject(reader);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                if (logFailure)
                {
                    logger.Warn(ex, "Serialization of " + typeof(T).Name + " failed");
                }
                return ex;
            }
        }

        /// <summary>
        /// The value of the attribute of a server element of conf.xml, or defaultValue when the
        /// element or the attribute is missing.
        /// </summary>
        public static string TryReadServerAttribute(XElement server, string attributeName, string defaultValue)
        {
            return server?.Attribute(attributeName)?.Value ?? defaultValue;
        }

        /// <summary>
        /// Encrypts a password for conf.xml with AES keyed from k1 and k2; UnprotectPw with the
        /// same keys gives it back. The result is Base64.
        /// </summary>
        public static string ProtectPw(string text, string k1, string k2)
        {
            using (var aes = CreatePwCipher(k1, k2))
            using (var encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text ?? "");
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                return Convert.ToBase64String(cipher);
            }
        }

        /// <summary>
        /// Decrypts what ProtectPw made with the same keys. Throws on text it did not make.
        /// </summary>
        public static string UnprotectPw(string text, string k1, string k2)
        {
            using (var aes = CreatePwCipher(k1, k2))
            using (var decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(text);
                byte[] plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                return Encoding.UTF8.GetString(plain);
            }
        }

        /// <summary>
        /// AES-256 whose key is the SHA-256 of k1 and whose IV is the first 16 bytes of the
        /// SHA-256 of k2.
        /// </summary>
        private static Aes CreatePwCipher(string k1, string k2)
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(k1 ?? ""));
                aes.IV = sha.ComputeHash(Encoding.UTF8.GetBytes(k2 ?? "")).Take(16).ToArray();
            }
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        /// <summary>
        /// Decodes a password a client sent encoded: Base64 of its UTF-8 bytes.
        /// </summary>
        public static string StringDecode(string encoded)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }

        /// <summary>
        /// True when SendGrid answered with a 2xx status.
        /// </summary>
        public static bool IsSendGridResponseOk(SendGrid.Response response)
        {
            if (response == null)
            {
                return false;
            }
            int status = (int)response.StatusCode;
            return status >= 200 && status < 300;
        }

        /// <summary>
        /// Sends an HTML email through SendGrid's API, at the host of the service's SendGridHost
        /// setting, to "to" (addresses separated by commas or semicolons) and "cc" when not empty.
        /// </summary>
        public static Task<SendGrid.Response> SendEmailSendGrid(string apiKey, string to, string cc, string subject, string htmlContent, string from)
        {
            var host = AlertSender.ReadSettings(SqlDataAccess.LocalAppDataFolder)["SendGridHost"];
            var client = new SendGrid.SendGridClient(apiKey, host == null || host.Value.Length == 0 ? null : host.Value);
            var message = new SendGrid.Helpers.Mail.SendGridMessage { From = new SendGrid.Helpers.Mail.EmailAddress(from), Subject = subject, HtmlContent = htmlContent };
            foreach (string address in to.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                message.AddTo(address.Trim());
            }
            if (!string.IsNullOrEmpty(cc))
            {
                message.AddCc(cc);
            }
            return client.SendEmailAsync(message);
        }
    }
}
