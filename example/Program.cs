/*
 * Runs a console walk-through of the tile layer library. Main registers the host services, then
 * creates a project in the given folder or a fresh temporary one, plus a root group holding one
 * tile layer. That layer is resized, masked, exported and re-imported, then cloned into a second
 * project inside the first folder. Print reports the layer's state after each step, and the run
 * ends by listing every file under the folder.
 */
using System;
using System.IO;
using System.Threading;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.UsageTracking;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL;
using Rendario.Types;
using QuantityLength = Rendario.Common.Quantities.Length;

namespace Example
{
    /// <summary>
    /// Opens a project, lays out a tile layer, grows and masks it, saves and loads it, and clones it into a second
    /// project. Usage: Example.exe [project folder]
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // The host's part: the services the library asks for.
            MapsServices.RegisterService<ILoggingService>(new LineLoggingService(Console.Out));
            MapsServices.RegisterService<IRevulyticsService>(new RevulyticsService());
            MapsServices.RegisterService<IDialogFactoryService>(new MessageBoxDialogFactoryService());
            MapsServices.RegisterService<IDialogService>(new AnsweringDialogService());

            // Without an argument, each run gets its own folder named with a GUID in the "N"
            // format (32 hex digits, no hyphens), and CreateDirectory does nothing if the folder
            // already exists.
            var folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "perseus-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var project = new PerseusProject(folder);
            var root = new LayerGroup();
            Console.WriteLine("Project: " + project.FileSystemLocation);

            var layer = new TileLayer(9, 7, Guid.NewGuid(), "Mosaic")
            {
                StagePosition = new Position { X = new QuantityLength(0.001), Y = new QuantityLength(0.002) },
                TileHfw = new Length(100, LinearUnit.Micrometers),
                OverlapHorizontal = new Percentage(15),
                OverlapVertical = new Percentage(15),
                ScanResolution = new ScanResolution(1024, 768),
            };
            root.Layers.Add(layer);
            Print("Created", layer);

            layer.Resize(null, layer.Columns + 1, layer.Rows, true, false, false, project);
            Print("Grown by a column on the left", layer);

            // Wait blocks until the mask task finishes, so the next Print sees the result, and a
            // failure surfaces here wrapped in an AggregateException.
            layer.ApplyEllipseMask().Wait();
            Print("Ellipse mask", layer);

            var file = Path.Combine(folder, "Mosaic.xml");
            layer.Export(file);
            Console.WriteLine($"Exported to {file} ({new FileInfo(file).Length} bytes)");
            Print("Imported back", TileLayer.Import(file));

            var second = new PerseusProject(Path.Combine(folder, "Second project"));
            var secondRoot = new LayerGroup();
            // The handler is attached before Clone so that progress raised during cloning is
            // printed; the "0" format rounds, so 37.6 shows as 38.
            layer.CloneProgressChanged += (sender, e) => Console.WriteLine($"  clone progress {e.Value:0}%");
            // The cast throws InvalidCastException if Clone returns anything other than a
            // TileLayer.
            var clone = (TileLayer)layer.Clone(project, second, secondRoot, CancellationToken.None);
            secondRoot.Layers.Add(clone);
            Print("Cloned into " + second.FileSystemLocation, clone);

            Console.WriteLine("Files written:");
            // The second project's folder lies inside the first, so this recursive search covers
            // it too.
            foreach (var written in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                Console.WriteLine("  " + written);
            }
        }

        private static void Print(string step, TileLayer layer)
        {
            // The "0.#" format keeps at most one decimal, so 1234.56 shows as 1234.6 and 850 stays
            // 850.
            Console.WriteLine($"{step}: '{layer.DisplayName}' {layer.Columns} x {layer.Rows} tiles, total width "
                + $"{layer.TotalHfw.GetValue(LinearUnit.Micrometers):0.#} um, height {layer.TotalVfw.GetValue(LinearUnit.Micrometers):0.#} um, "
                + $"{layer.CountTilesToAcquire()} tiles queued, mask {layer.MaskShape}");
        }
    }
}
