/*
 * Checks the intensity limits of 8-bit, 16-bit and custom-binned histograms, clone equality and
 * hashing, and reading the histogram's XML file, including bad and missing files. The Fill helper
 * writes bin counts directly and keeps NumValues as their running sum, so each histogram's total
 * matches its bins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Rendario.Applications.Perseus.Project.Tests
{
    public class HistogramTests
    {
        /// <summary>
        /// Sets each listed bin and adds its count to NumValues; a bin listed twice would have its
        /// bin overwritten but its count added twice.
        /// </summary>
        private static Histogram Fill(Histogram histogram, params (int bin, long count)[] counts)
        {
            foreach (var c in counts)
            {
                histogram.Bins[c.bin] = c.count;
                histogram.NumValues += c.count;
            }
            return histogram;
        }

        [Fact]
        public void EightBitLimitsCutTheTailsOutsideTheFirstBin()
        {
            // 1000 black pixels do not count; 10 pixels at 20, 980 at 100, 10 at 250.
            var histogram = Fill(Histogram.Create8Bit(), (0, 1000), (20, 10), (100, 980), (250, 10));

            // Read as percentages of the 1000 counted pixels: 0.5% is 5, fewer than the 10 pixels
            // at 20, so the minimum stays at 20; 2% is 20, more than those 10, so the minimum
            // moves to 100.
            Assert.Equal(20, histogram.GetPixelMin(0.5f));
            Assert.Equal(100, histogram.GetPixelMin(2f));
            // With 0.5% cut from the top, 5 is fewer than the 10 pixels at 250, so the maximum
            // stays at 250; with 2% cut from both ends both limits land on 100, and the maximum
            // comes out one step above the minimum.
            Assert.Equal(250, histogram.GetPixelMax(0.5f, 0.5f));
            // The maximum is never below the minimum.
            Assert.Equal(101, histogram.GetPixelMax(2f, 2f));
        }

        [Fact]
        public void SixteenBitLimitsReachTheTopOfTheRange()
        {
            // Bins index 16-bit intensities directly; 10% of the 200 values is 20, fewer than the
            // 100 in each bin, so the limits stay at 40000 and 60000.
            var histogram = Fill(Histogram.Create16Bit(), (40000, 100), (60000, 100));

            Assert.Equal(40000, histogram.GetPixelMin(10f));
            Assert.Equal(60000, histogram.GetPixelMax(10f, 10f));
        }

        [Fact]
        public void CustomBinsMapBackToIntensities()
        {
            // 256 bins over the 12-bit range 0..4080: bin i holds intensity 16 i.
            var bins = new long[256];
            bins[100] = 50;
            bins[200] = 50;
            // The custom histogram derives NumValues from the bins, giving 50 + 50 = 100.
            var histogram = Histogram.CreateCustomHistogram(bins, 0, 4080, 0, 4080);

            Assert.Equal(100, histogram.NumValues);
            Assert.Equal(1600, histogram.GetPixelMin(10f));
            Assert.Equal(3200, histogram.GetPixelMax(10f, 10f));
            // Cutting 90% from the top passes the 50 values at 3200 and lands on the bin of the
            // minimum, 1600, so the maximum is placed one step above it at 1601.
            Assert.Equal(1601, histogram.GetPixelMax(90f, 10f));

            // A clone equals its original, in a hash set too.
            var clone = histogram.Clone();
            Assert.Equal(histogram, clone);
            // HashSet lookup needs equal hash codes as well as Equals, so this checks both on the
            // clone.
            Assert.Contains(clone, new HashSet<Histogram> { histogram });
        }

        [Fact]
        public void ReadFromFileReadsTheXmlFormAndReportsBadFiles()
        {
            var folder = TestHost.NewFolder();
            var good = Path.Combine(folder, "histogram.xml");
            // Only bins 1 and 3 are listed, so bins 0 and 2 read as zero; the value 5000000000 is
            // beyond the int range, so bins and NumValues must be long, and NumValues is their
            // sum, 5000000007.
            File.WriteAllText(good, "<Histogram NumBins=\"4\"><Bin Index=\"1\" Value=\"7\"/><Bin Index=\"3\" Value=\"5000000000\"/>"
                + "<MinPixelIntensity>0</MinPixelIntensity><MaxPixelIntensity>3</MaxPixelIntensity><PixelMax>3</PixelMax></Histogram>");
            var bad = Path.Combine(folder, "bad.xml");
            // This file has no NumBins attribute and no intensity elements, and reading it must
            // throw InvalidDataException.
            File.WriteAllText(bad, "<Histogram><Bin Index=\"1\" Value=\"7\"/></Histogram>");

            var histogram = Histogram.ReadFromFile(good);

            Assert.Equal(new long[] { 0, 7, 0, 5000000000 }, histogram.Bins);
            Assert.Equal(5000000007, histogram.NumValues);
            Assert.Equal(3, histogram.PixelMax);
            Assert.Throws<InvalidDataException>(() => Histogram.ReadFromFile(bad));
            // A missing file is reported as ArgumentException.
            Assert.Throws<ArgumentException>(() => Histogram.ReadFromFile(Path.Combine(folder, "missing.xml")));
        }
    }
}
