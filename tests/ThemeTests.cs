using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LORVOTIA;
using Xunit;

namespace LORVOTIA.Tests
{
    public class ThemeTests
    {
        /// <summary>Paints the control at its size and counts the pixels of one hue.</summary>
        static int Pixels(Control c, Func<Color, bool> hue)
        {
            using (var bmp = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(bmp, new Rectangle(0, 0, c.Width, c.Height));
                int n = 0;
                for (int x = 0; x < bmp.Width; x++) for (int y = 0; y < bmp.Height; y++) if (hue(bmp.GetPixel(x, y))) n++;
                return n;
            }
        }

        [Fact]
        public void ChartsDrawTheirDataAndNothingWhenEmpty()
        {
            Func<Color, bool> green = p => p.G > p.R + 60 && p.G > p.B + 60, red = p => p.R > p.G + 80 && p.R > p.B + 80,
                gold = p => p.R > p.B + 80 && p.G > p.B + 60;
            // No title, so the only coloured pixels can come from bars or the line.
            var bars = new BarChart(null) { Size = new Size(400, 240) };
            Assert.Equal(0, Pixels(bars, p => green(p) || red(p)));
            bars.SetData(new[] { "Mon", "Tue" }.Select(s => s), new[] { 120.0, -80 }.Select(v => v), new[] { "a", "b" }.Select(s => s));
            Assert.True(Pixels(bars, green) > 100);
            Assert.True(Pixels(bars, red) > 100);

            var line = new LineChart(null) { Size = new Size(400, 300) };
            Assert.Equal(0, Pixels(line, gold));
            line.SetData(new[] { Tuple.Create(new DateTime(2024, 1, 1), 10.0), Tuple.Create(new DateTime(2024, 1, 5), -30.0), Tuple.Create(new DateTime(2024, 2, 1), 50.0) });
            Assert.True(Pixels(line, gold) > 100);
        }

        [Fact]
        public void PLIsGreenForProfitRedForLossDimForZero()
        {
            Assert.Equal(Theme.Green, Painted.PL(0.01));
            Assert.Equal(Theme.Red, Painted.PL(-250));
            Assert.Equal(Theme.Dim, Painted.PL(0));
        }

        [Fact]
        public void ShortKeepsSignAndCompactsThousandsAndMillions()
        {
            Assert.Equal("12.35", LineChart.Short(12.346));
            Assert.Equal("-999", LineChart.Short(-999));
            Assert.Equal("1.2k", LineChart.Short(1234));
            Assert.Equal("-45k", LineChart.Short(-45000));
            Assert.Equal("3.5M", LineChart.Short(3456789));
        }
    }
}
