/*
 * Turns XAML sources named in project XML files into PNG images. Compile either hands the whole
 * job to a remote CompilerServer, or loads every DLL in LibraryPath and then walks each project
 * file's Snapshot elements. Each Source and Target path is resolved against ProjectPath, or
 * against the project file's folder when ProjectPath is empty. A snapshot is rendered unless
 * RebuildAll is off and its target is at least as new as its source. Every outcome and error goes
 * through Report, so one bad file or snapshot does not stop the rest.
 */
namespace almedor.SkinBuilder
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Xml.Linq;

    using ServiceLib;

    /// <summary>
    /// Serializable so that the remoting call sends this compiler, with its settings and loggers,
    /// to the server by value.
    /// </summary>
    [Serializable]
    public class Compiler
    {
        public string LibraryPath { get; set; }

        public string ProjectPath { get; set; }

        public bool RebuildAll { get; set; }

        public bool UseService { get; set; }

        public List<ILogger> Loggers { get; } = new List<ILogger>();

        public void Compile(List<string> files)
        {
            if (UseService)
            {
                // The server clears UseService on its copy before compiling, so the call is not
                // forwarded again.
                var server = (CompilerServer)Activator.GetObject(typeof(CompilerServer), "ipc://skinbuilder/compiler");
                server.Compile(this, files);
                return;
            }

            if (!string.IsNullOrEmpty(LibraryPath))
            {
                foreach (var dll in Directory.GetFiles(LibraryPath, "*.dll"))
                {
                    // Loaded before any snapshot is parsed, so their types are already in the
                    // process when XAML refers to them.
                    Assembly.LoadFrom(dll);
                }
            }

            foreach (var file in files)
            {
                try
                {
                    // Example: with ProjectPath empty, file "skins/a.xml" and Source "b.xaml" give
                    // "skins/b.xaml".
                    var folder = string.IsNullOrEmpty(ProjectPath) ? Path.GetDirectoryName(file) : ProjectPath;
                    foreach (var snapshot in XDocument.Load(file).Root.Elements("Snapshot"))
                    {
                        // A missing attribute casts to null and Path.Combine throws, which is
                        // reported for this snapshot only.
                        var source = Path.Combine(folder, (string)snapshot.Attribute("Source"));
                        var target = Path.Combine(folder, (string)snapshot.Attribute("Target"));
                        // A missing target gets a last-write time earlier than any real file, so
                        // it always counts as out of date.
                        try
                        {
                            // A missing source is never up to date, so that reading it reports it.
                            if (!RebuildAll && File.Exists(source) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(source))
                            {
                                Report(target + " is up to date");
                                continue;
                            }

                            Render(File.ReadAllText(source), target);
                            Report(target + " created");
                        }
                        catch (Exception e)
                        {
                            Report("Error in " + source + ": " + e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A missing or malformed project file, or one with no root, skips only that
                    // file.
                    Report("Error in " + file + ": " + e.Message);
                }
            }
        }

        // All WPF calls stay in this method: where WPF is missing (Mono), only calling it fails.
        private static void Render(string xaml, string target)
        {
            // The cast throws if the XAML root is not a UIElement, and Compile reports that.
            var element = (UIElement)XamlReader.Parse(xaml);
            // Infinite space lets the element take its natural size, and Arrange then places it at
            // the origin at that size.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            element.Arrange(new Rect(element.DesiredSize));
            // Ceiling keeps fractional edges: a width of 100.4 becomes 101 pixels, and 96 dpi maps
            // one unit to one pixel.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(element.DesiredSize.Width), (int)Math.Ceiling(element.DesiredSize.Height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(target))
            {
                encoder.Save(stream);
            }
        }

        private void Report(string message)
        {
            Console.WriteLine(message);
            foreach (var logger in Loggers)
            {
                logger.Log(message);
            }
        }
    }
}
