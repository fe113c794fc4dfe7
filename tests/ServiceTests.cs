using System;
using System.Globalization;
using System.Windows.Forms;
using Xunit;

namespace BCReport.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void SetDateAndTimeSetsTheAnalyzersClockToThePCs()
        {
            using (var session = AnalyzerSession.WithStandIn("clock=010120000000"))
            {
                session.Click("btnSetDateTime2_Click");
                AnalyzerSession.WaitFor(() => session.Status == "Done");

                session.Click("btnGetDateTime_Click");
                AnalyzerSession.WaitFor(() => session.Status == "Success");
                // The reply carries CR, LF and bell characters, which are trimmed before parsing
                // in MMddyyHHmmss form.
                DateTime clock = DateTime.ParseExact(session.Get<string>("sgetDateTime").Trim('\r', '\n', '\a'), "MMddyyHHmmss", CultureInfo.InvariantCulture);
                // Allows the clock to lag up to 15 seconds for the set/get round trip, or run up
                // to 5 seconds ahead.
                Assert.InRange((DateTime.Now - clock).TotalSeconds, -5, 15);
            }
        }

        [Fact]
        public void ARefusedClockSetEndsTheChain()
        {
            using (var session = AnalyzerSession.WithStandIn("refuse_clock_set=1"))
            {
                session.Click("btnSetDateTime2_Click");
                // The refused set surfaces as an error status rather than "Done".
                AnalyzerSession.WaitFor(() => session.Status == "Error in response 2856");

                // After the error the chain state must return to 0, with the second argument
                // bounding the wait.
                AnalyzerSession.WaitFor(() => session.Get<int>("chainState") == 0, 5);
            }
        }

        [Fact]
        public void TheCaptionTextOpensTheServicePanels()
        {
            using (var session = AnalyzerSession.WindowOnly())
            {
                var service = session.Get<GroupBox>("groupBox1");
                var debug = session.Get<Panel>("panel1");
                // Typing the service group's own caption into the battery S/N box is what reveals
                // both panels, which must then fit inside the client area.
                session.Get<TextBox>("textBoxBatterySN").Text = service.Text;

                Assert.True(service.Visible && debug.Visible);
                Assert.True(session.Form.ClientRectangle.Contains(service.Bounds));
                Assert.True(session.Form.ClientRectangle.Contains(debug.Bounds));
            }
        }

        [Fact]
        public void SetSNChangesTheSerialNumberThatGetSNShows()
        {
            using (var session = AnalyzerSession.WithStandIn())
            {
                session.Connect();
                session.Get<TextBox>("textBoxPasswordSNchange").Text = "6071";
                session.Get<TextBox>("textBoxSN2").Text = "000777";
                session.Click("btnSetSN2_Click");
                // A result of 1 marks a completed set; the status must read "Success" too.
                AnalyzerSession.WaitFor(() => session.Get<int>("startSetSerialNumberResult") == 1);
                Assert.Equal("Success", session.Status);

                session.Click("button5GetSN_Click");
                AnalyzerSession.WaitFor(() => session.Get<Label>("label16").Text == "000777");
            }
        }

        [Fact]
        public void SetSNRefusesAWrongPasswordAndAShortNumber()
        {
            using (var session = AnalyzerSession.WindowOnly())
            {
                var password = session.Get<TextBox>("textBoxPasswordSNchange");
                session.Get<TextBox>("textBoxSN2").Text = "000777";
                password.Text = "1234";
                // A wrong password is refused when Enter is pressed in the password box; MessageOf
                // returns the message the action shows.
                Assert.Equal("Must enter password to change serial number",
                    AnalyzerSession.MessageOf(() => session.Call("textBoxPasswordSNchange_KeyPress", password, new KeyPressEventArgs('\r'))));

                password.Text = "6071";
                session.Get<TextBox>("textBoxSN2").Text = "00077";
                // With the right password, a five-character number is still refused, and
                // startSetSerialNumber stays false so no send is started.
                Assert.Equal("Must enter 6 characters Example: 000123", AnalyzerSession.MessageOf(() => session.Click("btnSetSN2_Click")));
                Assert.False(session.Get<bool>("startSetSerialNumber"));
            }
        }

        [Fact]
        public void SetClockCalibrationSendsTheComputedByteThatGetShows()
        {
            using (var session = AnalyzerSession.WithStandIn())
            {
                session.Connect();
                session.Get<TextBox>("txtBoxMeasuredPeriod").Text = "0.999900";
                session.Click("btnSetClockCalibration_Click");
                // The computed byte appears in label17 as soon as the button is clicked, before
                // the send completes.
                Assert.Equal("5F", session.Get<Label>("label17").Text);
                AnalyzerSession.WaitFor(() => session.Get<int>("startSetSeikoCalResult") == 1);

                session.Click("btnGetClockCalibration_Click");
                // The get fills both label12 and label6 with the byte that was sent.
                AnalyzerSession.WaitFor(() => session.Get<Label>("label12").Text == "5F");
                Assert.Equal("5F", session.Get<Label>("label6").Text);
            }
        }

        [Fact]
        public void SetClockCalibrationWithNoPeriodAsksForOneInRange()
        {
            using (var session = AnalyzerSession.WindowOnly())
            {
                session.Get<TextBox>("txtBoxMeasuredPeriod").Text = "";
                // An empty period is rejected with the same message that states the accepted
                // range.
                Assert.Equal("Input must be between 0.999805 to 1.000192 seconds.  Check your measurement setup",
                    AnalyzerSession.MessageOf(() => session.Click("btnSetClockCalibration_Click")));
            }
        }
    }
}
