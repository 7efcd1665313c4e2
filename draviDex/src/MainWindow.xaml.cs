/*
 * Runs the license manager window. On construction it builds a file-stored CryptoLicense, loads
 * proxy settings from the shared elbeRia.exe.config, handles a DEACTIVATE command-line argument,
 * saves and validates the license, and writes status text into MessageText. The constructor must
 * finish first, because it sets License and configFile, which every click handler uses. The proxy
 * fields feed both PingServer and the license's own web requests. Entering a license goes through
 * EvaluationInfoDialog and then ShowLicenseData, while saving proxy settings writes the config
 * file and shuts the application down.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.Controls;
using draviDex.View.Crypto;
using LogicNP.CryptoLicensing;
using NLog;

namespace draviDex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        private string _licenseCode;

        /// <summary>
        /// Set once in the constructor and shared by every handler; it keeps its key in the file at
        /// FileStoragePath.
        /// </summary>
        public CryptoLicense License;
        public bool ValidLicense;

        /// <summary>
        /// Opened in the constructor from the mapped config path and written only by
        /// ButtonBase_OnClick. Both use the WebProxyUrl, WebProxyUserName and WebProxyPassword app
        /// settings.
        /// </summary>
        private Configuration configFile;
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public MainWindow()
        {
            InitializeComponent();

            try
            {
                // Set process-wide before any license or ping request goes out over HTTPS.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                License = (CryptoLicense) CreateLicense();
                // Shows the machine code so it can be copied for activation or support.
                MachineCode.Text = License.GetLocalMachineCodeAsString();
                MessageText.Text = "";

                RestartWarning.Text = "! Restart the Windows Service after applying license changes";
                
                // Uses the same CommonApplicationData folder as the license file, since Windows
                // paths ignore case.
                string appCfgPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\priteZa Server\\elbeRia.exe.config";
                logger.Info("1: " + appCfgPath);
                // A mapped configuration with ConfigurationUserLevel.None reads the named file
                // rather than this program's own config.
                configFile = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = appCfgPath }, ConfigurationUserLevel.None);
                logger.Info("1a");
                var appSettings = configFile.AppSettings.Settings;
                // Each key is optional; an absent key leaves the matching field blank.
                if (appSettings["WebProxyUrl"] != null)
                {
                    ProxyUrl.Text = appSettings["WebProxyUrl"].Value.ToString();
                }

                if (appSettings["WebProxyUserName"] != null)
                {
                    ProxyUserName.Text = appSettings["WebProxyUserName"].Value.ToString();
                }

                if (appSettings["WebProxyPassword"] != null)
                {
                    ProxyPassword.Password = appSettings["WebProxyPassword"].Value.ToString();
                }

                logger.Info("2");
                string[] args = Environment.GetCommandLineArgs();
                // args[0] is the program path, so args[1] is the first real argument, and ToUpper
                // makes the match ignore case. The process exits without showing the window
                // whether or not anything was deactivated.
                if ((args.Length > 1) && (args[1].ToUpper() == "DEACTIVATE"))
                {
                    if (!License.IsEvaluationLicense())
                        Deactivate();
                    Environment.Exit(0);
                }
                logger.Info("3");
                // If Load fails and no code is set, the demo code is used so that Save and Status
                // below have a key to work with.
                if (!License.Load() && string.IsNullOrEmpty(License.LicenseCode))
                {
                    License.LicenseCode = "YOUR_DEMO_LICENSE_CODE";
                }
                logger.Info("4");

                // A save failure is reported in MessageText but does not stop validation, since
                // the code in memory is still checked.
                try
                {
                    License.Save();
                }
                catch (Exception ex)
                {
                    logger.Error(ex,"Can't save license file to " + License.FileStoragePath + "!");
                    MessageText.Text += "Can't save license file to " + License.FileStoragePath + "!\n";
                    MessageText.Text += ex.Message + "\n\n";
                }
                logger.Info("5");

                // LicenseCode is read before and after reading Status. If the two reads differ,
                // the key returned by the licensing service is replaced with the original one,
                // which is saved again so the file keeps the entered key.
                var originalLicenseKey = License.LicenseCode;
                var result = License.Status;
                var licenseKeyFromServer = License.LicenseCode;
                if (originalLicenseKey != licenseKeyFromServer)
                {
                    logger.Info("Licensing service has returned different machine locked license key");
                    logger.Info("Retaining original key");
                    License.LicenseCode = originalLicenseKey;
                    License.Save();
                }
                else
                {
                    logger.Info("Licensing service has returned same license key");
                }


                // Evaluation licenses cannot be deactivated, so the button is hidden and only demo
                // days or expiry are shown.
                if (License.IsEvaluationLicense())
                {
                    DeactivateButton.Visibility = Visibility.Collapsed;
                    if (License.IsEvaluationExpired())
                        MessageText.Text += "Demo Expired\n";
                    else
                        MessageText.Text += "Demo - " + License.RemainingUsageDays + " days remaining\n";
                }
                else if (License.Status == LicenseStatus.Valid)
                {
                    MessageText.Text += "License Status: " + License.Status;
                }
                else
                {
                    
                    // Example: if only GenericFailure has an exception, this returns
                    // "GenericFailure: " followed by its message.
                    string exceptions = GetAllStatusExceptionsAsString(License);
                    if (!String.IsNullOrEmpty(exceptions))
                        MessageText.Text += "License status exceptions: " + exceptions + "\n";

                    // A trial-mode message from the library is treated as a server problem. Unless
                    // the license has an expiry date in the past, the user is told normal
                    // functionality is allowed.
                    if (exceptions.Contains("trial version of CryptoLicensing"))
                    {
                        if (License.HasDateExpires && License.DateExpires < DateTime.Now)
                        {
                            MessageText.Text += "Failed license has expired\n";
                        }
                        else
                        {
                            MessageText.Text += "Issue with licensing server has caused licensing server to act in trial mode.\n";
                            MessageText.Text += "Allowing normal license functionality.\n";
                        }
                        
                    }
                    else if (License.Status == LicenseStatus.GenericFailure)
                    {
                        // The expiry note is added on its own; the allowance lines below follow in
                        // either case.
                        if (License.HasDateExpires && License.DateExpires < DateTime.Now)
                        {
                            MessageText.Text += "Failed license has expired\n";
                        }
                        MessageText.Text += "Generic failure of non trial license with real number of sql connections and valid end date is OK.\n";
                        MessageText.Text += "Allowing normal license functionality.\n";
                    }

                }

                logger.Info("6");

                // Runs after the status messages so the license details appear under them.
                ShowLicenseData();

                logger.Info("7");

                // Uses the proxy fields filled in above.
                PingServer();
                
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// Collects every LicenseStatus value that has a status exception as "Value: message", with
        /// one entry per line. It returns an empty string when none has one, and the caller treats
        /// that as no exceptions.
        /// </summary>
        private string GetAllStatusExceptionsAsString(CryptoLicense license)
        {
            var values = (LicenseStatus[]) Enum.GetValues(typeof(LicenseStatus));
            var builder = new System.Text.StringBuilder();

            foreach (var value in values)
            {
                var exception = license.GetStatusException(value);
                if (exception != null)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append("\n");
                    }
                    builder.Append(value.ToString());
                    builder.Append(": ");
                    builder.Append(exception.Message);
                }
            }
            return builder.ToString();
        }


        /// <summary>
        /// Returns object, so the caller casts the result back to CryptoLicense. Storage is a file
        /// under CommonApplicationData, so the location is the same for every user.
        /// </summary>
        private static object CreateLicense()
        {
            return new CryptoLicense()
            {
                ValidationKey = "YOUR_VALIDATION_KEY",
                LicenseServiceURL = "https://priteza.com/license_service_elberia/service.asmx",
                StorageMode = LicenseStorageMode.ToFile,
                FileStoragePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\priteza server\server.lic"
            };
        }


        /// <summary>
        /// Saves the three proxy settings, adding each key if it is absent and overwriting it
        /// otherwise. It then writes the config and shuts the application down; on failure it shows
        /// the error and stays open so the user can retry.
        /// </summary>
        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var appSettings = configFile.AppSettings.Settings;

                if (appSettings["WebProxyUrl"] == null)
                {
                    appSettings.Add("WebProxyUrl", ProxyUrl.Text);
                }
                else
                {
                    appSettings["WebProxyUrl"].Value = ProxyUrl.Text;
                }

                if (appSettings["WebProxyUserName"] == null)
                {
                    appSettings.Add("WebProxyUserName", ProxyUserName.Text);
                }
                else
                {
                    appSettings["WebProxyUserName"].Value = ProxyUserName.Text;
                }

                if (appSettings["WebProxyPassword"] == null)
                {
                    appSettings.Add("WebProxyPassword", ProxyPassword.Password);
                }
                else
                {
                    appSettings["WebProxyPassword"].Value = ProxyPassword.Password;
                }
                // Nothing reaches disk until this call, so an exception on an earlier line leaves
                // the file unchanged.
                configFile.Save();
            }
            catch (Exception exception)
            {
                logger.Error(exception);
                MessageText.Text = "Error saving proxy settings!\n" + exception;
                return;
            }
            Application.Current.Shutdown();
        }

        private void DeactivateButton_OnClick(object sender, RoutedEventArgs e)
        {
            Deactivate();
        }

        /// <summary>
        /// Only non-evaluation licenses are deactivated. The deactivation code is shown, written to
        /// deactivationcode.txt in the license folder, and then reported to the licensing website
        /// with the machine code and license ID. A failure stops the remaining steps but leaves
        /// earlier ones done, and the exception is shown.
        /// </summary>
        private void Deactivate()
        {
            try
            {
                if (!License.IsEvaluationLicense())
                {
                    MessageText.Text = "Deactivating...";
                    string deactivationCode = License.Deactivate();
                    MessageText.Text = "Deactivated";
                    MessageText.Text += "\n" + "\n" + "Deactivation Code:" + "\n" + deactivationCode;
                    File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\priteza server\deactivationcode.txt", deactivationCode);

                    // EscapeDataString keeps characters in the machine code from breaking the
                    // query string. The response body is ignored; only a network error or failing
                    // HTTP status reaches the catch.
                    WebRequest request = WebRequest.Create("https://priteza.com/licensing/DeactivateLicense?machineCode=" + Uri.EscapeDataString(License.GetLocalMachineCodeAsString()) + "&licenseId=" + License.ID);
                    WebResponse response = request.GetResponse();
                    response.Close();
                }
            }
            catch (Exception exception)
            {
                MessageText.Text = "Error saving license!\n" + exception;
                logger.Error(exception);
            }
        }

        private void EnterLicense_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the dialog directly on the license entry pane and hands it the shared
                // License, which Save below then writes.
                var infoDialog = new EvaluationInfoDialog(License)
                                 {
                                     StartPane = EvaluationDialogPane.EnterLicense
                                 };
                infoDialog.ShowDialogInt();

                MessageText.Text = "";

                License.Save();
                // When a proxy is set, a handler is attached so later license web requests go
                // through it. The handler reads the text boxes each time a request starts, so it
                // uses their values at that moment.
                if (!String.IsNullOrEmpty(ProxyUrl.Text))
                {
                    License.OnInitWebRequest +=
                        (o, e1) =>
                            {
                                WebProxy proxy;
                                if (!String.IsNullOrEmpty(ProxyUserName.Text))
                                {
                                    ICredentials myCredentials = new NetworkCredential(ProxyUserName.Text,
                                                                                       ProxyPassword.Password);
                                    proxy = new WebProxy(ProxyUrl.Text, true, null, myCredentials);
                                }
                                else
                                {
                                    proxy = new WebProxy(ProxyUrl.Text, true);
                                }

                                e1.Request.Proxy = proxy;
                            };
                    
                }

            }
            catch (Exception exception)
            {
                MessageText.Text = "Error saving license!\n" + exception;
                logger.Error(exception);
            }
            // As in the constructor, the key is captured before Status is read and restored
            // afterwards, keeping the entered key in memory.
            var originalLicenseKey = License.LicenseCode;

            MessageText.Text += "\nLicense status: " + License.Status;
            License.LicenseCode = originalLicenseKey;
            ShowLicenseData();
        }

        /// <summary>
        /// UserData is expected as key=value pairs separated by '#'. For example,
        /// "email=a#support=b#MonitoredInstances=5" gives three entries. A missing key, a part
        /// without '=', a repeated key or a non-numeric count throws, and the catch reports it in
        /// MessageText.
        /// </summary>
        private void ShowLicenseData()
        {
            try
            {
                if (License.UserData.Length > 0)
                {
                    var userDataParts = License.UserData
                        .Split(new[] {'#'}, StringSplitOptions.RemoveEmptyEntries)
                        .Select(part => part.Split('='))
                        .ToDictionary(split => split[0], split => split[1]);

                    MessageText.Text += "\nLicense file: " + License.FileStoragePath;
                    // Shows only the first eight characters of the key; a shorter key throws into
                    // the catch below.
                    MessageText.Text += "\nKey start: " + License.LicenseCode.Substring(0, 8);
                    MessageText.Text += "\nLicensed to: " + userDataParts["email"];
                    MessageText.Text += "\nSupport: " + userDataParts["support"];
                    int monitoredDDInstances = Int32.Parse(userDataParts["MonitoredInstances"]);
                    MessageText.Text += "\nLicensed for " + monitoredDDInstances + " concurrent server connections";
                    if (License.HasDateExpires)
                        MessageText.Text += "\nDate Expires: " + License.DateExpires;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Error reading valid license");
                MessageText.Text += "\nError reading valid license: "+e+"\n";
            }
            
        }

        /// <summary>
        /// Tests whether the license service can be reached, using the same proxy rules as
        /// EnterLicense_OnClick. A proxy is used only when ProxyUrl has text, and credentials only
        /// when a user name is given. A successful response shows green, while any error shows red
        /// with its message, also as a tooltip.
        /// </summary>
        private void PingServer()
        {
            TestServerConnectionResult.Text = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://www.priteza.com/license_service_elberia/service.asmx");
                if (!String.IsNullOrEmpty(ProxyUrl.Text))
                {
                    WebProxy proxy;
                    if (!String.IsNullOrEmpty(ProxyUserName.Text))
                    {
                        ICredentials myCredentials = new NetworkCredential(ProxyUserName.Text,
                                                                           ProxyPassword.Password);
                        proxy = new WebProxy(ProxyUrl.Text, true, null, myCredentials);
                    }
                    else
                    {
                        // The true argument makes local addresses bypass the proxy.
                        proxy = new WebProxy(ProxyUrl.Text, true);
                    }

                    request.Proxy = proxy;
                }

                WebResponse response = request.GetResponse();
                response.Close();
                TestServerConnectionResult.Text = "Connected OK!";
                TestServerConnectionResult.Foreground = new SolidColorBrush(Colors.Green);
            }
            catch (Exception exception)
            {
                TestServerConnectionResult.Text = "Error Connecting! " + exception.Message;
                TestServerConnectionResult.ToolTip = "Error Connecting! " + exception.Message;
                TestServerConnectionResult.Foreground = new SolidColorBrush(Colors.Red);
            }
        }

        /// <summary>
        /// Lets the user rerun the check after editing the proxy fields, without saving them.
        /// </summary>
        private void PingTest_Click(object sender, RoutedEventArgs e)
        {
            PingServer();
        }
    }
}
