/*
 * Checks the printed battery report and the analyzer service controls by driving the form through
 * AnalyzerSession. Each report test writes a tdf file with a fixed falling sample curve and a
 * record line, loads it through the form's parse method, and draws the page. Assertions then look
 * for exact text at positions derived from the page's margins and line helpers.
 */
using System.Drawing;
using System.Linq;
using Xunit;

namespace BCReport.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// 100 samples from 250 down to 201: integer i / 2 makes each value appear twice, so i = 0
        /// gives 250 and i = 99 gives 201.
        /// </summary>
        static readonly int[] FallingSamples = Enumerable.Range(0, 100).Select(i => 250 - i / 2).ToArray();

        /// <summary>
        /// The page is drawn before the session is disposed, so the returned bitmap holds the
        /// finished report; only record, extended line and model vary between tests.
        /// </summary>
        static Bitmap DrawReport(string record, string extended, string modelAndVersion)
        {
            using (var session = AnalyzerSession.WindowOnly())
            {
                session.Call("LoadAndParse_tdfFile_CreateCSVfile", ReportPage.WriteTdf(session.Folder, record, extended, modelAndVersion, FallingSamples));
                return ReportPage.Draw(session);
            }
        }

        [Fact]
        public void ThePagePrintsTheValuesOfTheLoadedRecord()
        {
            Bitmap page = DrawReport("2612181405,01,1,12,0255,0.1,853,1050,-1,0,1", "", "BC-8000 V2.05-03");

            Assert.True(ReportPage.Shows(page, "Battery S/N:   B12345", ReportPage.DetailsLine(4)));
            Assert.True(ReportPage.Shows(page, "Battery Model: RG-380", ReportPage.DetailsLine(2)));
            // Test Time sits in the header's right column, one medium-font line below the top
            // line, so it is checked by explicit offsets.
            Assert.True(ReportPage.Shows(page, "Test Time: 14:05", new Point(ReportPage.Margins.Left + 420, ReportPage.Margins.Top + 10 + ReportPage.Medium.Height)));
            Assert.True(ReportPage.Shows(page, "Test Volts: 12V", ReportPage.SettingsLine(0)));
            Assert.True(ReportPage.Shows(page, "Test Amps:  25.5A", ReportPage.SettingsLine(1)));
            Assert.True(ReportPage.Shows(page, "EPV:        10.50V", ReportPage.SettingsLine(2)));
            Assert.True(ReportPage.Shows(page, "C1:         85.3%", ReportPage.SettingsLine(3)));
            Assert.True(ReportPage.Shows(page, "BC-8000 S/N: 000123", new Point(ReportPage.Margins.Left + 440, ReportPage.Margins.Top + 160)));
        }

        /// <summary>
        /// 800 passes and 799 fails under flags 1, and 849 fails under flags 2, so a pass needs C1
        /// at or above the threshold the flags pick.
        /// </summary>
        [Theory]
        [InlineData(800, 1, "Result:     PASSED C1 80%")]
        [InlineData(799, 1, "Result:     FAILED C1 80%")]
        [InlineData(849, 2, "Result:     FAILED C1 85%")]
        public void CapacityPassesAtTheThresholdItsFlagsSet(int c1, int flags, string result)
        {
            Bitmap page = DrawReport("2612181405,01,1,24,0500,0.1," + c1 + ",2000,-1," + flags + ",1", "", "BC-8000 V2.05-03");

            Assert.True(ReportPage.Shows(page, result, ReportPage.SettingsLine(4)));
        }

        [Theory]
        [InlineData("BC-8000 V2.05-03", "Run time:   3.5 Hours")]
        [InlineData("BC-8000 V1.50-02", "Run time:   0.408 Hours")]
        public void DischargeModePrintsItsRunTime(string modelAndVersion, string runTime)
        {
            // Only a model ending in "03" gets an extended line; without one the page prints a
            // different run time, so the printed figure depends on that line.
            Bitmap page = DrawReport("2612181405,01,2,24,0500,0.1,0,2000,-1,0,1", modelAndVersion.EndsWith("03") ? "E2.00,1,3.5,1" : "", modelAndVersion);

            Assert.True(ReportPage.Shows(page, runTime, ReportPage.SettingsLine(3)));
            // The "Hours:" label is drawn in a smaller 10 pt font well below the settings block,
            // so Shows is given that font to match.
            Assert.True(ReportPage.Shows(page, "Hours:", new Point(ReportPage.Margins.Left + 55, ReportPage.Margins.Top + 275 + 300 + 10),
                new Font("Lucida Console", 10, GraphicsUnit.Point)));
        }
    }
}
