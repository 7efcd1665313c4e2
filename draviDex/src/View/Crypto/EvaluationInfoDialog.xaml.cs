using System.Windows;
using LogicNP.CryptoLicensing;

namespace draviDex.View.Crypto
{
    /// <summary>
    /// The licence manager's own dialog for entering a licence code into a CryptoLicense.
    /// </summary>
    public partial class EvaluationInfoDialog : Window
    {
        private readonly CryptoLicense _license;

        public EvaluationInfoDialog(CryptoLicense license)
        {
            InitializeComponent();
            _license = license;
        }

        public EvaluationDialogPane StartPane { get; set; }

        /// <summary>
        /// Shows the dialog modally, opened on StartPane; on OK the code typed in LicenseCodeText
        /// becomes the licence's LicenseCode. The caller saves the licence afterwards.
        /// </summary>
        public void ShowDialogInt()
        {
            if (ShowDialog() == true)
            {
                _license.LicenseCode = LicenseCodeText.Text.Trim();
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
