/*
 * Checks the main window's starting state without an analyzer: it is shown, Print Report stays
 * disabled, reading from the analyzer is selected, the BC-8000 picture is loaded and the licence
 * box holds its text.
 */
using System.Windows.Forms;
using Xunit;

namespace BCReport.Tests
{
    public class MainWindowTests
    {
        [Fact]
        public void MainWindowShowsItsControls()
        {
            using (var session = AnalyzerSession.WindowOnly())
            {
                Assert.True(session.Form.Visible);
                Assert.Equal("Load Data", session.Get<Button>("btnLoadDataFrom").Text);
                Assert.False(session.Get<Button>("btnPrintReport").Enabled);
                Assert.True(session.Get<RadioButton>("radFromAnalyzer").Checked);
                Assert.NotNull(session.Get<Panel>("pnlBC8000").BackgroundImage);
                Assert.Equal("The licence text is not included.", session.Get<TextBox>("textBox2").Text);
            }
        }
    }
}
