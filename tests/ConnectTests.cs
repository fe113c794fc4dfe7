/*
 * Checks the Connect button's discovery against the analyzer that AnalyzerSession.WithStandIn
 * runs. The cases are a BC-8000, a BC-6000, a window with no serial ports, and an analyzer busy
 * testing. Each case checks startDiscoverResult, the status label and which controls are shown.
 */
using System.Windows.Forms;
using Xunit;

namespace BCReport.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectFindsTheAnalyzerAndShowsItsPicture()
        {
            using (var session = AnalyzerSession.WithStandIn())
            {
                // Connect returns only after startDiscoverResult leaves 0 and stateMachine000 is
                // back to 0, so the assertions below see the finished discovery.
                session.Connect();

                // A found analyzer gives 1; the tests below expect -1 when none is found and -2
                // when it is busy testing.
                Assert.Equal(1, session.Get<int>("startDiscoverResult"));
                Assert.Equal("Found it", session.Status);
                Assert.True(session.Get<Panel>("pnlBC8000").Visible);
                Assert.False(session.Get<Panel>("pnlBC6000").Visible);
                Assert.Equal("BC-8000 V2.05-03", session.Get<Label>("lblUnitVer").Text);
                Assert.True(session.Get<CheckBox>("cbDDRreport").Visible);
                // extraOptions1 holds the character '1' as a byte, not the number 1.
                Assert.Equal((byte)'1', session.Get<byte>("extraOptions1"));
            }
        }

        [Fact]
        public void ABC6000ShowsItsPictureAndNoDDRBox()
        {
            // These lines replace the example's model and version lines, so the analyzer reports
            // itself as a BC-6000.
            using (var session = AnalyzerSession.WithStandIn("model=BC-6000", "version=V1.10-02"))
            {
                session.Connect();

                Assert.Equal(1, session.Get<int>("startDiscoverResult"));
                Assert.True(session.Get<Panel>("pnlBC6000").Visible);
                Assert.False(session.Get<Panel>("pnlBC8000").Visible);
                Assert.False(session.Get<CheckBox>("cbDDRreport").Visible);
            }
        }

        [Fact]
        public void WithNoSerialPortsConnectSaysTheAnalyzerIsNotFound()
        {
            using (var session = AnalyzerSession.WindowOnly())
            {
                // Emptying the port list leaves discovery no port to try.
                session.Get<ListBox>("listBox1").Items.Clear();
                session.Click("button3Discover_Click");

                // The box opens while CloseMessageBox pumps messages after the click has returned,
                // so it is closed from this thread.
                Assert.Equal("Can not find Analyzer", AnalyzerSession.CloseMessageBox());
                // The result is waited for, since it can still be 0 when the box closes.
                AnalyzerSession.WaitFor(() => session.Get<int>("startDiscoverResult") != 0);
                Assert.Equal(-1, session.Get<int>("startDiscoverResult"));
            }
        }

        [Fact]
        public void AnAnalyzerBusyTestingIsLeftAlone()
        {
            // With mode set to "t", the analyzer answers as one in the middle of a test.
            using (var session = AnalyzerSession.WithStandIn("mode=t"))
            {
                session.Click("button3Discover_Click");

                Assert.Equal("Busy testing.  Try again after test is finished.", AnalyzerSession.CloseMessageBox());
                AnalyzerSession.WaitFor(() => session.Get<int>("startDiscoverResult") != 0);
                Assert.Equal(-2, session.Get<int>("startDiscoverResult"));
                Assert.Equal("Busy testing", session.Status);
            }
        }
    }
}
