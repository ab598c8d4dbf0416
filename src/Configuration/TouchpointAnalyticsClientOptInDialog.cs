namespace IXVEVO.TouchpointAnalyticsClient.API.Configuration
{
    using System.Windows.Forms;
    using Commons.Objects;
    using Commons.Properties;

    /// <summary>
    /// User Consent Dialog, show dialog box with Yes, No, Cancel buttons to user.
    /// </summary>
    public sealed class TouchpointAnalyticsClientOptInDialog
    {
        /// <summary>
        /// Show dialog for OptIn from User
        /// Deployers can call this to show the Dialog
        /// </summary>
        /// <returns>
        /// True - User clicked on Yes
        /// False - User clicked on No
        /// null - User clicked on cancel/close(X) button
        /// </returns>
        public static bool? ShowDialog()
        {
            // The dialog blocks until the user answers.
            var dialogResult = MessageBox.Show("Do you want to optin for data collection?",
                                    TouchpointAnalyticsClientConstants.ApplicationName,
                                    MessageBoxButtons.YesNoCancel);

            // Cancel and the close box leave tpaOptIn null, so null is stored and any earlier
            // choice is cleared.
            bool? tpaOptIn = null;
            switch (dialogResult)
            {
                case DialogResult.Yes:
                    tpaOptIn = true;
                    break;
                case DialogResult.No:
                    tpaOptIn = false;
                    break;
            }

            // The OptIn write is wrapped in a FileVersioning transaction and committed before the
            // result is returned.
            FileVersioning.Instance.BeginTransaction();
            TouchpointAnalyticsClientGeneralConfiguration.OptIn = tpaOptIn;
            FileVersioning.Instance.Commit();

            return tpaOptIn;

        }


    }
}
