using System.Windows;
using System.Windows.Documents;

namespace telreRix.Views
{
    /// <summary>
    /// Provides notice for license.
    /// </summary>
    public partial class LicenseNoticeWindow : Window
    {
        /// <summary>
        /// Only 2 selects subscription text. Every other value, including unknown ones, falls back
        /// to the trial text.
        /// </summary>
        private const int LicenseTypeTrial = 1;
        private const int LicenseTypeSubscription = 2;

        /// <summary>
        /// Gets the result.
        /// </summary>
        public LicenseNoticeResult Result { get; private set; }

        /// <summary>
        /// Initializes a new instance of the LicenseNoticeWindow class.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        /// <param name="isExpired">The is expired.</param>
        /// <param name="daysUntilExpiration">The days until expiration.</param>
        public LicenseNoticeWindow(int licenseType, bool isExpired, int daysUntilExpiration)
        {
            InitializeComponent();
            Title = GetWindowTitle(licenseType);

            // daysUntilExpiration is read only when isExpired is false. It is shown as given, with
            // no range check, so 0 or a negative count is formatted unchanged.
            if (isExpired)
            {
                SetExpiredTitle(licenseType);
                SetExpiredMessage(licenseType);
            }
            else
            {
                SetExpiringTitle(licenseType, daysUntilExpiration);
                SetExpiringMessage(licenseType);
            }
        }

        /// <summary>
        /// Updates the banner for a license that has expired.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        private void SetExpiredTitle(int licenseType)
        {
            TitleTextBlock.Inlines.Clear();
            TitleTextBlock.Inlines.Add(new Run(GetExpiredTitle(licenseType)));
        }

        /// <summary>
        /// Updates the banner with the number of days remaining.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        /// <param name="daysUntilExpiration">The days until expiration.</param>
        private void SetExpiringTitle(int licenseType, int daysUntilExpiration)
        {
            // Built as three runs so only the day count is bold: the prefix with the sentence form
            // of the type, the count, then the fixed suffix. With daysUntilExpiration 7, the
            // middle run is LicenseExpiringDayFormat formatted with 7.
            TitleTextBlock.Inlines.Clear();
            TitleTextBlock.Inlines.Add(new Run(string.Format(lordaLin.Resources.Strings.LicenseExpiringTitlePrefixFormat, GetLicenseTypeSentenceText(licenseType))));
            TitleTextBlock.Inlines.Add(new Run(string.Format(lordaLin.Resources.Strings.LicenseExpiringDayFormat, daysUntilExpiration)) { FontWeight = System.Windows.FontWeights.Bold });
            TitleTextBlock.Inlines.Add(new Run(lordaLin.Resources.Strings.LicenseExpiringTitleSuffix));
        }

        /// <summary>
        /// Updates the visible notice message with a line break after the first paragraph.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        private void SetExpiringMessage(int licenseType)
        {
            // Clearing first leaves exactly the bold primary line, a break and the secondary line.
            MessageTextBlock.Inlines.Clear();
            MessageTextBlock.Inlines.Add(new Run(GetExpiringPrimaryMessage(licenseType)) { FontWeight = System.Windows.FontWeights.Bold });
            MessageTextBlock.Inlines.Add(new LineBreak());
            MessageTextBlock.Inlines.Add(new Run(GetExpiringSecondaryMessage(licenseType)));
        }

        /// <summary>
        /// Updates the visible notice message with a line break after the first paragraph.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        private void SetExpiredMessage(int licenseType)
        {
            MessageTextBlock.Inlines.Clear();
            MessageTextBlock.Inlines.Add(new Run(GetExpiredPrimaryMessage(licenseType)) { FontWeight = System.Windows.FontWeights.Bold });
            MessageTextBlock.Inlines.Add(new LineBreak());
            // The expired secondary line is the same for trial and subscription.
            MessageTextBlock.Inlines.Add(new Run(GetExpiredSecondaryMessage()));
        }

        /// <summary>
        /// Gets the text to show in the notice window title bar.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        /// <returns>The window title.</returns>
        private static string GetWindowTitle(int licenseType)
        {
            // The title bar uses the short type text, while the banner and message use the
            // sentence form from GetLicenseTypeSentenceText.
            return string.Format(lordaLin.Resources.Strings.LicenseNoticeWindowTitleFormat, GetLicenseTypeText(licenseType));
        }

        /// <summary>
        /// Gets the display text for the license type.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        /// <returns>The license type text.</returns>
        private static string GetLicenseTypeText(int licenseType)
        {
            return licenseType == LicenseTypeSubscription
                ? lordaLin.Resources.Strings.LicenseTypeSubscription
                : lordaLin.Resources.Strings.LicenseTypeTrial;
        }

        /// <summary>
        /// Gets the expired banner text.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        /// <returns>The banner text.</returns>
        private static string GetExpiredTitle(int licenseType)
        {
            return string.Format(lordaLin.Resources.Strings.LicenseExpiredTitleFormat, GetLicenseTypeSentenceText(licenseType));
        }

        /// <summary>
        /// Gets the license type display text used in notice sentences.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        /// <returns>The license type text.</returns>
        private static string GetLicenseTypeSentenceText(int licenseType)
        {
            return licenseType == LicenseTypeSubscription
                ? lordaLin.Resources.Strings.LicenseTypeSubscriptionSentence
                : lordaLin.Resources.Strings.LicenseTypeTrialSentence;
        }

        /// <summary>
        /// Gets the first visible message for expiration reminders.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        /// <returns>The message text.</returns>
        private static string GetExpiringPrimaryMessage(int licenseType)
        {
            return licenseType == LicenseTypeSubscription
                ? lordaLin.Resources.Strings.SubscriptionLicenseExpiringPrimaryMessage
                : lordaLin.Resources.Strings.TrialLicenseExpiringPrimaryMessage;
        }

        /// <summary>
        /// Gets the second visible message for expiration reminders.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        /// <returns>The message text.</returns>
        private static string GetExpiringSecondaryMessage(int licenseType)
        {
            return licenseType == LicenseTypeSubscription
                ? lordaLin.Resources.Strings.SubscriptionLicenseExpiringSecondaryMessage
                : lordaLin.Resources.Strings.TrialLicenseExpiringSecondaryMessage;
        }

        /// <summary>
        /// Gets the first visible message for expired notices.
        /// </summary>
        /// <param name="licenseType">The license type.</param>
        /// <returns>The message text.</returns>
        private static string GetExpiredPrimaryMessage(int licenseType)
        {
            return licenseType == LicenseTypeSubscription
                ? lordaLin.Resources.Strings.SubscriptionLicenseExpiredPrimaryMessage
                : lordaLin.Resources.Strings.TrialLicenseExpiredPrimaryMessage;
        }

        /// <summary>
        /// Gets the second visible message for expired notices.
        /// </summary>
        /// <returns>The message text.</returns>
        private static string GetExpiredSecondaryMessage()
        {
            return lordaLin.Resources.Strings.LicenseExpiredSecondaryMessage;
        }

        /// <summary>
        /// Handles the Click event of the QuoteButton control.
        /// </summary>
        /// <param name="sender">The source object.</param>
        /// <param name="e">The event data.</param>
        private void QuoteButton_Click(object sender, RoutedEventArgs e)
        {
            // Only this button yields a true DialogResult, so a caller testing ShowDialog() ==
            // true sees just the quote request. Result tells hide-for-today apart from close.
            Result = LicenseNoticeResult.RequestQuote;
            // Assigning DialogResult works only on a window opened with ShowDialog and throws
            // InvalidOperationException otherwise.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Handles the Click event of the HideTodayButton control.
        /// </summary>
        /// <param name="sender">The source object.</param>
        /// <param name="e">The event data.</param>
        private void HideTodayButton_Click(object sender, RoutedEventArgs e)
        {
            // This handler stores nothing and only reports HideToday through Result.
            Result = LicenseNoticeResult.HideToday;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Handles the Click event of the CloseButton control.
        /// </summary>
        /// <param name="sender">The source object.</param>
        /// <param name="e">The event data.</param>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing from the title bar runs none of these handlers. That leaves Result at
            // default(LicenseNoticeResult), and ShowDialog returns false.
            Result = LicenseNoticeResult.Close;
            DialogResult = false;
            Close();
        }
    }
}
