/*
 * Checks the load of a test record from the analyzer into a .tdf data file and a CSV. Reloading
 * that .tdf in a fresh window must give the same field values and samples. Two more cases are a
 * garbled record count, which ends the load but leaves the analyzer answering, and a changed digit
 * in a .tdf file, which must raise the tamper warning and print it on the report page.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BCReport.Tests
{
    public class LoadDataTests
    {
        /// <summary>
        /// These are the Form1 fields compared between the downloaded record and the reloaded file.
        /// Each is read as a boxed object, so Assert.Equal compares values element by element.
        /// </summary>
        static readonly string[] RecordFields =
        {
            "str_unit_SN", "sunit_testdate_dt", "sunit_testtime", "operatorMode", "unit_testvolt", "unit_testamps",
            "unit_C1percent", "unit_EPV", "unit_tenthsMins", "C1_percentPassValue", "sbatterySN", "sbatteryModel",
            "modelNumber", "sunit_modelAndVersion", "voltageRecordsRetrieved", "extendedDischargeVerString",
            "dataloggerMultiplier", "dischrg_MinHrs",
        };

        [Fact]
        public void LoadDataFromTheAnalyzerWritesADataFileThatReloadsTheSame()
        {
            // These are declared outside the first using block so they outlive its session and can
            // be compared with the second window.
            string tdf;
            object[] loaded;
            int[] samples;
            using (var session = AnalyzerSession.WithStandIn())
            {
                session.Connect();
                session.Get<TextBox>("textBoxBatterySN").Text = "B12345";
                session.Get<TextBox>("textBoxBatteryModel").Text = "RG-380";
                session.Click("btnLoadDataFrom_Click");
                AnalyzerSession.WaitFor(() => session.Status == "Ready for Report");

                Assert.True(session.Get<Button>("btnPrintReport").Enabled);
                tdf = Path.Combine(session.DataFolder, @"BC-8000\000123_20261218_1405.tdf");
                // The CSV sits beside the .tdf under the same name and has 100 lines, matching the
                // 100 voltage records retrieved.
                Assert.Equal(100, File.ReadAllLines(Path.ChangeExtension(tdf, ".csv")).Length);
                Assert.Equal(100, session.Get<int>("voltageRecordsRetrieved"));
                Assert.Equal(417, session.Get<int>("unit_C1percent"));
                Assert.Equal("E1.00", session.Get<string>("extendedDischargeVerString"));
                loaded = RecordFields.Select(session.Get<object>).ToArray();
                // Take(100) keeps only the retrieved samples out of the voltageDataPoints array.
                samples = session.Get<int[]>("voltageDataPoints").Take(100).ToArray();
                Assert.Equal(250, samples[0]);
                Assert.Equal(200, samples[99]);
            }
            // A fresh window in a new folder with no analyzer can only get these values from the
            // .tdf file.
            using (var session = AnalyzerSession.WindowOnly())
            {
                session.Call("LoadAndParse_tdfFile_CreateCSVfile", tdf);

                Assert.Equal(loaded, RecordFields.Select(session.Get<object>).ToArray());
                Assert.Equal(samples, session.Get<int[]>("voltageDataPoints").Take(100).ToArray());
                // An untouched file must not raise the tamper warning.
                Assert.False(session.Get<bool>("fileMayHaveBeenTampered"));
            }
        }

        [Fact]
        public void AGarbledRecordCountEndsTheLoadAndTheAnalyzerStillAnswers()
        {
            // A count of "1?" is not a number, so the load stops with "Data error 3190".
            using (var session = AnalyzerSession.WithStandIn("count=1?"))
            {
                session.Connect();
                session.Get<TextBox>("textBoxBatterySN").Text = "B12345";
                session.Click("btnLoadDataFrom_Click");
                AnalyzerSession.WaitFor(() => session.Status == "Data error 3190");
                // chainState must return to 0 within 5 s, and a following Get Date/Time must
                // succeed, showing that the serial link still works after the failed load.
                AnalyzerSession.WaitFor(() => session.Get<int>("chainState") == 0, 5);
                Assert.False(session.Get<Button>("btnPrintReport").Enabled);

                session.Click("btnGetDateTime_Click");
                AnalyzerSession.WaitFor(() => session.Status == "Success", 10);
            }
        }

        [Fact]
        public void AChangedDigitInADataFileSetsTheTamperWarning()
        {
            using (var session = AnalyzerSession.WindowOnly())
            {
                // WriteTdf writes a checksummed file with three samples (250, 240 and 230);
                // loading it unchanged must clear the warning.
                string tdf = ReportPage.WriteTdf(session.Folder, "2612181405,01,1,24,0500,0.1,417,2000,250,1,1", "", "BC-8000 V2.05-03", 250, 240, 230);
                session.Call("LoadAndParse_tdfFile_CreateCSVfile", tdf);
                Assert.False(session.Get<bool>("fileMayHaveBeenTampered"));

                // Changing 417 to 917 alters one digit while leaving the checksum that WriteTdf
                // wrote in place.
                File.WriteAllText(tdf, File.ReadAllText(tdf).Replace(",417,", ",917,"));
                session.Call("LoadAndParse_tdfFile_CreateCSVfile", tdf);

                Assert.True(session.Get<bool>("fileMayHaveBeenTampered"));
                string warning = session.Get<string>("sfileMayHaveBeenTampered");
                Assert.NotEmpty(warning);
                // The page is drawn through printDocument1_PrintPage. The warning must appear in
                // 10 pt Lucida Console at x = 100 + 10 = 110, y = 80, which is above the 100-pixel
                // top margin.
                Assert.True(ReportPage.Shows(ReportPage.Draw(session), warning, new System.Drawing.Point(ReportPage.Margins.Left + 10, 80),
                    new System.Drawing.Font("Lucida Console", 10, System.Drawing.GraphicsUnit.Point)));
            }
        }
    }
}
