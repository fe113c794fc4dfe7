using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

namespace BCReport.Tests
{
    /// <summary>Writes .tdf files as state 10500 does and draws the report page on a bitmap.</summary>
    static class ReportPage
    {
        public static readonly Rectangle Margins = new Rectangle(100, 100, 650, 900);
        public static readonly Font Medium = new Font("Lucida Console", 12, GraphicsUnit.Point);
        static readonly Font MediumBold = new Font("Lucida Console", 12, FontStyle.Bold, GraphicsUnit.Point);

        /// <summary>A BC-8000 data file for battery S/N B12345 with the given test record (after the unit S/N).</summary>
        public static string WriteTdf(string folder, string record, string extended, string modelAndVersion, params int[] samples)
        {
            string data = "BC-8000 fileB|B12345\r\n\a000123," + record + "\r\n\a" + samples.Length + "\r\n\a" +
                string.Concat(samples.Select((v, i) => v.ToString("X4") + (i % 16 == 15 || i == samples.Length - 1 ? "\r\n\a" : ""))) +
                "e001," + extended + "\r\n\abcr001," + modelAndVersion + "\r\n\a==========20200405\r\n\af001,batteryModel,RG-380\r\n\a";
            new Crc32().ChecksumOnString(ref data);
            string path = Path.Combine(folder, "000123_20261218_1405.tdf");
            File.WriteAllText(path, data);
            return path;
        }

        public static Bitmap Draw(AnalyzerSession session)
        {
            var page = new Bitmap(850, 1100);
            using (var g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                session.Call("printDocument1_PrintPage", session.Form, new PrintPageEventArgs(g, Margins, new Rectangle(0, 0, 850, 1100), null));
            }
            return page;
        }

        /// <summary>The point of a line of the settings box, counted from 0 as the page lays them out.</summary>
        public static Point SettingsLine(int line) =>
            new Point(Margins.Left + 10, Margins.Top + 150 + 10 + (Medium.Height + 5) * line);

        /// <summary>The point of a line of the details box (rows 0, 2, 4 and 6 of the bold font's height).</summary>
        public static Point DetailsLine(int row) =>
            new Point(Margins.Left + 10, Margins.Top + 10 + MediumBold.Height * row);

        /// <summary>True when the page holds exactly this text, in this font, at this point.</summary>
        public static bool Shows(Bitmap page, string text, Point at, Font font = null)
        {
            font = font ?? Medium;
            using (var expected = new Bitmap(page.Width, page.Height))
            using (var g = Graphics.FromImage(expected))
            {
                g.Clear(Color.White);
                g.DrawString(text, font, Brushes.Black, at);
                SizeF size = g.MeasureString(text, font);
                bool inked = false;
                for (int x = at.X; x < at.X + size.Width; x++)
                    for (int y = at.Y; y < at.Y + size.Height; y++)
                    {
                        if (expected.GetPixel(x, y) != page.GetPixel(x, y))
                            return false;
                        inked |= expected.GetPixel(x, y).ToArgb() != Color.White.ToArgb();
                    }
                return inked;
            }
        }
    }
}
