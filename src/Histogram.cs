/*
 * Holds intensity histogram counts as long bins with their totals, a remappable intensity range
 * and a bin range, and is persisted through data contracts or read from an XML definition file.
 * Instances come from fixed-size 8- or 16-bit factories, from caller-supplied bins, from Clone or
 * from ReadFromFile; the bin-array constructor derives NumValues and MaxValue from the counts.
 * After deserialization, data that carries only int bins and int totals is moved into the long
 * fields. GetPixelMin and GetPixelMax turn tail percentages into intensity limits by walking
 * cumulative counts and mapping bin indexes onto the remappable range.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using Rendario.Applications.Perseus.Project.Properties;
using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// Class to hold histogram data.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Histogram : IHistogram
    {
        /// <summary>Get the minimum remappable intensity value for the histogram. This is different than PixelMin, which is used for deciding what to put in each histogram bin.</summary>
        [DataMember]
        public ushort MinPixelIntensity { get; set; }
        /// <summary>Get the maximum remappable intensity value for the histogram. This is different than PixelMax, which is used for deciding what to put in each histogram bin.</summary>
        [DataMember]
        public ushort MaxPixelIntensity { get; set; }
        /// <summary>Get the minimum value for each histogram bin.</summary>
        [DataMember]
        public ushort PixelMin { get; set; }
        /// <summary>Get the maximum value for each histogram bin.</summary>
        [DataMember]
        public ushort PixelMax { get; set; }

        /// <summary>
        /// Int-typed bins serialized under the name "bins"; they are read only when "longBins" is
        /// absent, then converted and cleared in OnDeserialized.
        /// </summary>
        [DataMember(Name = "bins")]
        private int[] intBins;

        /// <summary>
        /// These long counts are the ones every method reads. Order = 2 places the long members
        /// after the unordered ones in the serialized output.
        /// </summary>
        [DataMember(Order = 2, Name = "longBins")]
        private long[] bins;
        [DataMember]
        private readonly int numBins;

        /// <summary>
        /// Int totals kept under the names MaxValue and NumValues; OnDeserialized copies positive
        /// values into the long properties and resets these to 0.
        /// </summary>
        [DataMember(Name = "MaxValue")]
        public int IntMaxValue { get; set; }

        [DataMember(Name = "NumValues")]
        public int IntNumValues { get; set; }

        [DataMember(Order = 2, Name = "LongMaxValue")]
        public long MaxValue { get; set; }

        [DataMember(Order = 2, Name = "LongNumValues")]
        public long NumValues { get; set; }

        public static Histogram Create16Bit(ushort pixelMaxValue = 65535)
        {
            return new Histogram(65536, pixelMaxValue);
        }
        public static Histogram Create8Bit(byte pixelMaxValue = 255)
        {
            return new Histogram(256, pixelMaxValue);
        }

        /// <summary>
        /// Allocates both arrays empty; MaxValue stays 0 until counts are set, and the bin range
        /// starts equal to the remappable range 0..pixelMaxValue.
        /// </summary>
        private Histogram(int numBins, ushort pixelMaxValue)
        {
            this.numBins = numBins;
            this.bins = new long[numBins];
            this.intBins = new int[numBins];
            this.NumValues = 0;
            this.MinPixelIntensity = 0;
            this.MaxPixelIntensity = pixelMaxValue;
            this.PixelMin = 0;
            this.PixelMax = pixelMaxValue;
            this.IsDirty = true;
        }

        public static Histogram CreateCustomHistogram(long[] bins, ushort minPixelIntensity, ushort maxPixelIntensity, ushort pixelMin, ushort pixelMax)
        {
            return new Histogram(bins, minPixelIntensity, maxPixelIntensity, pixelMin, pixelMax);
        }

        /// <summary>
        /// Keeps the passed array itself rather than a copy, so later changes by the caller show in
        /// Bins. NumValues is the sum and MaxValue the largest count, e.g. bins {3, 7, 2} give 12
        /// and 7.
        /// </summary>
        private Histogram(long[] bins, ushort minPixelIntensity, ushort maxPixelIntensity, ushort pixelMin, ushort pixelMax)
        {
            this.numBins = bins.Length;
            this.bins = bins;
            foreach (long l in bins)
            {
                this.NumValues += l;
                if (l > this.MaxValue)
                {
                    this.MaxValue = l;
                }
            }
            this.MinPixelIntensity = minPixelIntensity;
            this.MaxPixelIntensity = maxPixelIntensity;
            this.PixelMin = pixelMin;
            this.PixelMax = pixelMax;
            this.IsDirty = true;
        }

        public override bool Equals(object obj)
        {
            Histogram h = obj as Histogram;
            if (h != null)
            {
                // Equality covers bin contents, both ranges and NumValues, but not MaxValue or
                // IsDirty.
                return this.bins.SequenceEqual(h.bins) &&
                       this.MaxPixelIntensity.Equals(h.MaxPixelIntensity) &&
                       this.MinPixelIntensity.Equals(h.MinPixelIntensity) &&
                       this.PixelMin.Equals(h.PixelMin) &&
                       this.PixelMax.Equals(h.PixelMax) &&
                       this.NumValues.Equals(h.NumValues);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Mixes NumValues with PixelMin in the low 16 bits and PixelMax shifted into the high
            // bits; equal histograms share all three, so they hash alike.
            return this.NumValues.GetHashCode() ^ (this.PixelMin + (this.PixelMax << 16));
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (bins == null)
            {
                if (intBins != null)
                {
                    bool isUpdated = false;
                    bins = new long[numBins];
                    for (int i = 0; i < numBins; ++i)
                    {
                        // Negative int counts are clamped to 0, and a single warning is logged
                        // after the loop.
                        if (intBins[i] < 0)
                        {
                            isUpdated = true;
                            bins[i] = 0;
                        }
                        else
                        {
                            bins[i] = intBins[i];
                        }
                    }
                    if (isUpdated)
                    {
                        Log.Warning("Histogram contains negative value! Value set to zero.");
                    }
                    intBins = null;
                }
                else
                {
                    // With no bin data at all, an all-zero array of numBins entries keeps every
                    // index valid.
                    bins = Enumerable.Repeat((long)0, numBins).ToArray();
                }
            }
            // Only positive int totals override; a 0 leaves the long value that was read.
            if (IntMaxValue > 0)
            {
                MaxValue = IntMaxValue;
                IntMaxValue = 0;
            }
            if (IntNumValues > 0)
            {
                NumValues = IntNumValues;
                IntNumValues = 0;
            }
        }

        public Histogram Clone()
        {
            // Copies the counts into a fresh array so the clone never shares storage; totals are
            // recomputed by the bin constructor.
            long[] newBins = new long[this.numBins];
            for (int i = 0; i < this.numBins; i++)
            {
                newBins[i] = this.bins[i];
            }
            return new Histogram(newBins, this.MinPixelIntensity, this.MaxPixelIntensity, this.PixelMin, this.PixelMax);
        }

        public void Reset()
        {
            for (int i = 0; i < this.numBins; i++)
            {
                this.bins[i] = 0;
            }
            this.MaxValue = 0;
            this.NumValues = 0;
        }

        public static Histogram ReadFromFile(string fullPath)
        {
            Histogram value = null;
            if (File.Exists(fullPath))
            {
                var originalCulture = Thread.CurrentThread.CurrentCulture;
                // Parsing runs under the invariant culture so numbers do not depend on the
                // thread's locale; the finally block restores the caller's culture even on
                // failure.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // Without a resolver, no external resources are fetched while loading.
                    doc.XmlResolver = null;
                    doc.Load(fullPath);
                    XmlElement root = doc.SelectSingleNode("Histogram") as XmlElement;
                    // A missing Histogram root or NumBins attribute, a bad number or an Index
                    // outside 0..NumBins-1 throws, and the catch wraps it in InvalidDataException.
                    // Bins with no Bin element stay 0, and absent range elements default to 0.
                    long[] bins = new long[int.Parse(root.GetAttribute("NumBins"))];
                    foreach (XmlNode binNode in root.SelectNodes("Bin"))
                    {
                        XmlElement binElem = binNode as XmlElement;
                        int index = int.Parse(binElem.GetAttribute("Index"));
                        long count = long.Parse(binElem.GetAttribute("Value"));

                        bins[index] = count;
                    }
                    XmlElement minPixelIntensityElem = root.SelectSingleNode("MinPixelIntensity") as XmlElement;
                    ushort minPixelIntensity = minPixelIntensityElem != null ? ushort.Parse(minPixelIntensityElem.InnerText) : (ushort)0;
                    XmlElement maxPixelIntensityElem = root.SelectSingleNode("MaxPixelIntensity") as XmlElement;
                    ushort maxPixelIntensity = maxPixelIntensityElem != null ? ushort.Parse(maxPixelIntensityElem.InnerText) : (ushort)0;
                    XmlElement pixelMinElem = root.SelectSingleNode("PixelMin") as XmlElement;
                    ushort pixelMin = pixelMinElem != null ? ushort.Parse(pixelMinElem.InnerText) : (ushort)0;
                    XmlElement pixelMaxElem = root.SelectSingleNode("PixelMax") as XmlElement;
                    ushort pixelMax = pixelMaxElem != null ? ushort.Parse(pixelMaxElem.InnerText) : (ushort)0;


                    value = new Histogram(bins, minPixelIntensity, maxPixelIntensity, pixelMin, pixelMax);
                }
                catch (Exception ex)
                {
                    throw new InvalidDataException("Invalid definition file.", ex);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = originalCulture;
                }
            }
            else
            {
                // A missing file surfaces as ArgumentException, unwrapped, because this check sits
                // outside the try.
                throw new ArgumentException("Definition file does not exist: " + fullPath);
            }
            return value;
        }
        public int NumBins
        {
            get { return this.numBins; }
        }

#region IHistogram Members

        public long[] Bins
        {
            get { return this.bins; }
        }

        public bool IsDirty
        {
            get;
            set;
        }

        public double GetNormalizedBin(int index)
        {
            return (double)this.bins[index] / (double)this.MaxValue;
        }

        /// <summary>
        /// Sums maxValue / aggregationFactor bins (integer division) starting at index ×
        /// aggregationFactor, skips indexes past the end and divides by MaxValue. Example: index 2,
        /// factor 4 and maxValue 256 sum bins 8 through 71.
        /// </summary>
        public double GetAggregatedNormalizedBin(int index, int aggregationFactor, int maxValue)
        {
            double total = 0;
            for (int i = index * aggregationFactor; i < (index * aggregationFactor) + maxValue / aggregationFactor; i++)
            {
                if (i < this.bins.Length)
                    total += this.bins[i];
            }
            return total / this.MaxValue;
        }

        /// <summary>
        /// Get the intensity below which <paramref name="blackTailPercent"/> percent of the pixels outside the first bin lie.
        /// </summary>
        public ushort GetPixelMin(float blackTailPercent)
        {
            // Bin 0 is left out of both the total and the walk. Example: NumValues 1000, bins[0]
            // 200 and 1% give 8 pixels; the first bin i whose running sum exceeds 8 maps to Min +
            // i × (Max − Min) / (numBins − 1), so i = 10 with 256 bins and range 0..4095 gives
            // 40950 / 255 = 160.
            var remainingPixels = (long)((this.NumValues - this.bins[0]) * blackTailPercent / 100);

            for (int i = 1; i < this.numBins; i++)
            {
                remainingPixels -= this.bins[i];
                if (remainingPixels < 0)
                {
                    return (ushort)(MinPixelIntensity + (i * (long)(MaxPixelIntensity - MinPixelIntensity)) / ((this.numBins) > 1 ? (this.numBins - 1) : 1));
                }
            }
            // Reached when the running sum never exceeds the tail, for example when all counts sit
            // in bin 0, or when numBins is 1 and the loop does not run.
            return this.MaxPixelIntensity;
        }

        public ushort GetPixelMax(float whiteTailPercent, float blackTailPercent)
        {
            // Walks down from the top bin using the white tail and maps i as GetPixelMin does; the
            // result is raised to at least GetPixelMin(blackTailPercent) + 1 and capped at 65535,
            // so a mapped 150 against a minimum of 160 yields 161.
            var remainingPixels = (long)((this.NumValues - this.bins[0]) * whiteTailPercent / 100);

            for (int i = this.numBins - 1; i >= 1; i--)
            {
                remainingPixels -= this.bins[i];
                if (remainingPixels < 0)
                {
                    //make sure PixelMax is not less than PixelMin
                    return (ushort)Math.Min(Math.Max(MinPixelIntensity + (i * (long)(MaxPixelIntensity - MinPixelIntensity)) / (this.numBins - 1), GetPixelMin(blackTailPercent) + 1), ushort.MaxValue);
                }
            }
            // Returned when no bin from the top down to 1 exceeds the tail, including numBins 1,
            // where the loop is skipped and no division happens.
            return this.MinPixelIntensity;
        }
#endregion
    }
}
