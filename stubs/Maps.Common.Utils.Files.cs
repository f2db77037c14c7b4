// Stand-in for the file helpers of Maps.Common.Utils: tile file names built from and split into their parts, and a folder copy with progress and cancellation.
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace Maps.Common.Utils
{
    /// <summary>
    /// Tile file names of the form <c>{name}_r{row}_c{column}_p{plane}_ch{channel}_t{timeFrame}{extension}</c>,
    /// e.g. <c>Tile_r2_c5_p0_ch1_t0.tif</c>. The name may begin with a timestamp <c>yyyyMMdd-HHmmss</c>
    /// (e.g. <c>20240131-154500_Tile</c>); it stays part of the name.
    /// </summary>
    public static class FilenameBuilder
    {
        private static readonly Regex TilePattern = new Regex(
            @"^(?<name>.*)_r(?<row>\d+)_c(?<column>\d+)_p(?<plane>-?\d+)_ch(?<channel>\d+)_t(?<timeFrame>\d+)(?<extension>(\..*)?)$",
            RegexOptions.CultureInvariant);

        private static readonly Regex TimestampPattern = new Regex(@"^(?<timestamp>\d{8}-\d{6})(_|$)", RegexOptions.CultureInvariant);

        /// <summary>The file name of a tile image; <paramref name="extension"/> is taken with or without its leading dot.</summary>
        public static string GetTileFilename(int row, int column, int plane, int channel, int timeFrame, string name, string extension)
        {
            if (!string.IsNullOrEmpty(extension) && !extension.StartsWith(".", StringComparison.Ordinal))
                extension = "." + extension;
            return string.Format(CultureInfo.InvariantCulture, "{0}_r{1}_c{2}_p{3}_ch{4}_t{5}{6}",
                name, row, column, plane, channel, timeFrame, extension);
        }

        /// <summary>
        /// Splits a tile file name into its name (the timestamp included, so that <see cref="GetTileFilename"/>
        /// rebuilds it exactly) and its extension with the dot; <paramref name="timestamp"/> is the timestamp the
        /// name begins with, or null. A file name not of this form gives its whole name without extension.
        /// </summary>
        public static void SplitTileFilename(string filename, ref string timestamp, ref string name, ref string extension)
        {
            var match = TilePattern.Match(filename);
            if (match.Success)
            {
                name = match.Groups["name"].Value;
                extension = match.Groups["extension"].Value;
            }
            else
            {
                name = Path.GetFileNameWithoutExtension(filename);
                extension = Path.GetExtension(filename);
            }

            var timestampMatch = TimestampPattern.Match(name);
            timestamp = timestampMatch.Success ? timestampMatch.Groups["timestamp"].Value : null;
        }
    }

    /// <summary>
    /// Copies a folder with its sub-folders and files into a target folder (created as needed, files overwritten),
    /// reporting progress and stopping when cancelled.
    /// </summary>
    public class DirectoryCopier
    {
        private readonly string source;
        private readonly string target;
        private readonly CancellationToken cancellationToken;
        private readonly string searchPattern;

        public DirectoryCopier(string source, string target, CancellationToken cancellationToken)
            : this(source, target, cancellationToken, null)
        {
        }

        /// <param name="searchPattern">Which files to copy, as <see cref="Directory.GetFiles(string, string)"/> takes it; null copies every file.</param>
        public DirectoryCopier(string source, string target, CancellationToken cancellationToken, string searchPattern)
        {
            this.source = source;
            this.target = target;
            this.cancellationToken = cancellationToken;
            this.searchPattern = searchPattern;
        }

        /// <summary>The share of the files copied so far, in percent (0..100): raised after each file, or once with 100 when there is none.</summary>
        public event EventHandler<double> ProgressChanged;

        /// <summary>Copies the folder tree; throws <see cref="OperationCanceledException"/> when cancelled.</summary>
        public void Start()
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sourceFull = Path.GetFullPath(source);
            var files = Directory.GetFiles(sourceFull, searchPattern ?? "*", SearchOption.AllDirectories);

            Directory.CreateDirectory(target);
            foreach (var directory in Directory.GetDirectories(sourceFull, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(target, RelativePath(sourceFull, directory)));

            for (int i = 0; i < files.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                File.Copy(files[i], Path.Combine(target, RelativePath(sourceFull, files[i])), true);
                ProgressChanged?.Invoke(this, 100.0 * (i + 1) / files.Length);
            }

            if (files.Length == 0)
                ProgressChanged?.Invoke(this, 100.0);
        }

        private static string RelativePath(string folder, string path)
        {
            return path.Substring(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1);
        }
    }
}
