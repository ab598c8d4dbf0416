/*
 * Tests three things: the general-configuration settings, the opt-in dialog's answer and the
 * transfer configuration's refusal of access. Each test begins with TestEnv.Reset, because every
 * setting is read and written through static members. The dialog test shows the real dialog on a
 * separate STA thread and clicks its button with a timer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IXVEVO.TouchpointAnalyticsClient.API.Cloud;
using IXVEVO.TouchpointAnalyticsClient.API.Configuration;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.API.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void GeneralConfigurationRoundTripsIncludingUnansweredOptIn()
        {
            TestEnv.Reset(optIn: null);
            Assert.Null(TouchpointAnalyticsClientGeneralConfiguration.OptIn);

            TouchpointAnalyticsClientGeneralConfiguration.TransmissionEnabled = false;
            TouchpointAnalyticsClientGeneralConfiguration.ConfigUpdateEnabled = false;
            TouchpointAnalyticsClientGeneralConfiguration.AccountName = "account one";
            TouchpointAnalyticsClientGeneralConfiguration.JsonRetention = true;
            TouchpointAnalyticsClientGeneralConfiguration.OptIn = false;

            Assert.False(TouchpointAnalyticsClientGeneralConfiguration.TransmissionEnabled);
            Assert.False(TouchpointAnalyticsClientGeneralConfiguration.ConfigUpdateEnabled);
            Assert.Equal("account one", TouchpointAnalyticsClientGeneralConfiguration.AccountName);
            Assert.True(TouchpointAnalyticsClientGeneralConfiguration.JsonRetention);
            Assert.False(TouchpointAnalyticsClientGeneralConfiguration.OptIn);

            // Setting OptIn back to null checks that the unanswered state can be stored again. The
            // following assert checks that this leaves the other settings, such as AccountName,
            // untouched.
            TouchpointAnalyticsClientGeneralConfiguration.OptIn = null;
            Assert.Null(TouchpointAnalyticsClientGeneralConfiguration.OptIn);
            Assert.Equal("account one", TouchpointAnalyticsClientGeneralConfiguration.AccountName);
        }

        [Theory]
        [InlineData("Yes", true)]
        [InlineData("No", false)]
        [InlineData("Cancel", null)]
        public void OptInDialogStoresTheAnswer(string button, bool? expected)
        {
            // The setting starts opposite to the expected answer, so the final assert proves the
            // dialog wrote it. Yes (true) starts from false and No (false) from true. For Cancel
            // (null), !null is null, so ?? gives true.
            TestEnv.Reset(optIn: !expected ?? true);
            // Starting at false rather than null means the Cancel case proves that ShowDialog
            // really returned null.
            bool? answer = false;
            var thread = new Thread(() =>
            {
                // The message box is answered by clicking its button once it has opened.
                var timer = new System.Windows.Forms.Timer { Interval = 300 };
                // A Windows Forms timer ticks through the message loop of the thread that created
                // it. It is created on the dialog's own thread so it fires while the dialog is
                // open.
                timer.Tick += (sender, args) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault();
                    // The first open form is taken to be the box. Mnemonic ampersands, as in
                    // "&Yes", are stripped before the text is compared with the InlineData name.
                    var target = box?.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
                    // Until the box and its button exist, the tick does nothing and tries again
                    // 300 ms later.
                    if (target == null) return;
                    // The timer stops before the click so that a later tick cannot click a second
                    // time.
                    timer.Stop();
                    target.PerformClick();
                };
                timer.Start();
                answer = TouchpointAnalyticsClientOptInDialog.ShowDialog();
            });
            // Windows Forms dialogs need a single-threaded apartment thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // The 15-second bound makes the test fail, rather than wait forever, if no matching
            // button is ever clicked.
            Assert.True(thread.Join(TimeSpan.FromSeconds(15)), "dialog was not dismissed");

            Assert.Equal(expected, answer);
            Assert.Equal(expected, TouchpointAnalyticsClientGeneralConfiguration.OptIn);
        }

        [Fact]
        public void TransferConfigurationRefusesAnUnsignedBuild()
        {
            TestEnv.Reset();
            // xUnit's Assert.Throws<Exception> passes only when the thrown type is exactly
            // Exception, not a subclass. The getter, the setter, TransferProperties and
            // ResetToDefault are each checked this way.
            Assert.Contains("access denied", Assert.Throws<Exception>(() => TouchpointAnalyticsClientTransferConfiguration.Type).Message);
            Assert.Contains("access denied", Assert.Throws<Exception>(() => TouchpointAnalyticsClientTransferConfiguration.Type = ConnectionType.AMAZON_KINESIS).Message);
            Assert.Contains("access denied", Assert.Throws<Exception>(() => TouchpointAnalyticsClientTransferConfiguration.TransferProperties).Message);
            Assert.Contains("access denied", Assert.Throws<Exception>(() => TouchpointAnalyticsClientTransferConfiguration.ResetToDefault()).Message);
        }
    }
}
