/*
 * Exercises the DDR download, which starts from Load Data while the DDR box is checked. A good
 * download writes a CSV and enables printing. No-data answers, data that is not blank after its
 * records, and a query that cannot be sent all write no file. A separate test checks how long the
 * reply wait lasts.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BCReport.Tests
{
    public class DdrTests
    {
        /// <summary>
        /// The path is relative to the session's DataFolder; the success test reads this file, and
        /// the failure tests check that it is absent.
        /// </summary>
        const string CsvName = @"BC-8000\DDR_data\20261218_143000.csv";

        static AnalyzerSession DownloadDDR(params string[] dataLines)
        {
            var session = AnalyzerSession.WithStandIn(dataLines);
            session.Connect();
            // With cbDDRreport checked, Load Data runs the DDR download whose result the wait
            // below watches.
            session.Get<CheckBox>("cbDDRreport").Checked = true;
            session.Get<TextBox>("textBoxBatterySN").Text = "B12345";
            session.Get<TextBox>("textBoxBatteryModel").Text = "RG-380";
            session.Click("btnLoadDataFrom_Click");
            AnalyzerSession.WaitFor(() => session.Get<int>("startGetDDRdataResult") != 0 && session.Get<int>("stateMachine000") == 0);
            return session;
        }

        [Fact]
        public void TheDDRDownloadWritesTheAnalyzersRecordsToACsvFile()
        {
            using (var session = DownloadDDR())
            {
                string[] lines = File.ReadAllLines(Path.Combine(session.DataFolder, CsvName));

                // The file has 5 lines before the records, then 50 records. Record 0 is at
                // lines[5] and record 49 at lines[54]. The second column grows by 60 per record,
                // so record 1 holds 60 and record 49 holds 49 × 60 = 2940.
                Assert.Equal(5 + 50, lines.Length);
                Assert.Equal("Battery S/N,B12345", lines[2]);
                Assert.Equal("Battery Model,RG-380", lines[3]);
                Assert.Equal("0,0,25.80,0.00", lines[5]);
                Assert.Equal("1,60,25.14,50.00", lines[6]);
                Assert.Equal("4,2940,22.26,50.00", lines[54]);
                Assert.True(session.Get<Button>("btnPrintReport").Enabled);
                // The click shows the box modally on this thread, so MessageOf closes it from
                // another thread. The text joins the relative CsvName with a CRLF.
                Assert.Equal("Excel file written:  " + CsvName + "\r\nUse Excel to view data.",
                    AnalyzerSession.MessageOf(() => session.Click("btnPrintReport_Click")));
            }
        }

        [Fact]
        public void AnAnalyzerWithNoDDRDataWritesNothing()
        {
            // With ddr_version set to 255, the program reports "No Data" and writes no CSV.
            using (var session = DownloadDDR("ddr_version=255"))
            {
                Assert.Equal("No Data", session.Status);
                Assert.False(File.Exists(Path.Combine(session.DataFolder, CsvName)));
            }
        }

        [Fact]
        public void ADDRQueryThatCannotBeSentReportsItsFailure()
        {
            using (var session = AnalyzerSession.WithStandIn())
            {
                session.Connect();
                // Killing the analyzer after a successful connect makes the DDR query fail to get
                // through.
                session.StopStandIn();
                session.Click("btnDDR_Rquestion_Click");

                // The status changes asynchronously, so it is polled until it shows the failure;
                // the result is then -1.
                AnalyzerSession.WaitFor(() => session.Status == "No response 3403");
                Assert.Equal(-1, session.Get<int>("startGetDDRdataResult"));
            }
        }

        [Fact]
        public void TheDDRReplyWaitLastsUntilNoMoreBytesArrive()
        {
            using (var session = AnalyzerSession.WindowOnly())
            {
                // The sender appends "00" four times, 400 ms apart, so serialRxstring keeps
                // growing for about 1.6 s.
                var sender = new Thread(() =>
                {
                    for (int i = 0; i < 4; i++)
                    {
                        Thread.Sleep(400);
                        session.Set("serialRxstring", session.Get<string>("serialRxstring") + "00");
                    }
                });
                var watch = Stopwatch.StartNew();
                sender.Start();
                // The test thread blocks in this call while the sender thread writes the field.
                session.Call("WaitFor_serialLengthNotChangingTrig", 100, false);

                // The wait must outlast the 1.6 s of growth by more than 0.9 s, and all four
                // appends (8 characters) must have arrived when it returns.
                Assert.True(watch.Elapsed.TotalSeconds > 2.5, watch.Elapsed.ToString());
                Assert.Equal("00000000", session.Get<string>("serialRxstring"));
            }
        }

        [Fact]
        public void DDRDataThatIsNotBlankAfterItsRecordsWritesNothing()
        {
            // Non-blank bytes after the records make the download report invalid data; no file is
            // written, and Print Report stays disabled.
            using (var session = DownloadDDR("ddr_after=0102030405060708"))
            {
                AnalyzerSession.WaitFor(() => session.Status == "DDR data is not valid");
                Assert.False(File.Exists(Path.Combine(session.DataFolder, CsvName)));
                Assert.False(session.Get<Button>("btnPrintReport").Enabled);
            }
        }
    }
}
