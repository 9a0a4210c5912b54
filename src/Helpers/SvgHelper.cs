/*
 * Decodes SVG flags and app icons into frozen DrawingImages with SharpVectors, caching each result
 * by a prefixed source key. The resource variants try the pack resource first and fall back to the
 * loose file under the executable's base directory. A failed or missing asset is cached as null,
 * so it is not re-read. The width and height arguments affect neither the decoded image nor the
 * key.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Windows.Media;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace Lanratra.VPN.Helpers
{
    public static class SvgHelper
    {
        // Keyed by a SOURCE string (file: path / embedded resource URI), never
        // by viewbox size: callers scale the ImageSource, and keying on the
        // size would both miss and grow the cache without bound.
        // source -> decoded image, null only cached for a missing/broken
        // asset, so a box with no flag doesn't reparse on every refresh.
        private static readonly ConcurrentDictionary<string, ImageSource> Cache =
            new ConcurrentDictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Text is converted to geometry and paths are optimized; freezing the drawing and image
        /// lets the one cached instance be shared, including across threads.
        /// </summary>
        private static ImageSource Read(Stream svg)
        {
            var settings = new WpfDrawingSettings
            {
                IncludeRuntime = false,
                TextAsGeometry = true,
                OptimizePath = true
            };
            using (var fileReader = new FileSvgReader(settings, false))
            {
                var drawing = fileReader.Read(svg);
                if (drawing == null) return null;

                if (drawing.CanFreeze) drawing.Freeze();
                var image = new DrawingImage(drawing);
                if (image.CanFreeze) image.Freeze();
                return image;
            }
        }

        private static ImageSource Load(string key, Func<Stream> open)
        {
            // A hit returns cached nulls too, so a known-missing asset costs only a dictionary
            // lookup.
            if (Cache.TryGetValue(key, out var image)) return image;

            // A null stream or any exception while opening or decoding leaves image null, and that
            // null is then cached like a success.
            image = null;
            try
            {
                using (var stream = open())
                {
                    if (stream != null) image = Read(stream);
                }
            }
            catch { }

            // Two callers that miss at the same time may both decode; the later assignment wins.
            Cache[key] = image;
            return image;
        }

        public static ImageSource ConvertSvgToImageSource(string svgFilePath, double width = 32, double height = 32)
        {
            if (string.IsNullOrEmpty(svgFilePath)) return null;

            // The "file:" prefix keeps path keys apart from the "flag:" and "icon:" resource keys;
            // the cache ignores case, so paths differing only in case share one entry.
            return Load("file:" + svgFilePath,
                () => File.Exists(svgFilePath) ? File.OpenRead(svgFilePath) : null);
        }

        private static Stream OpenResource(string path)
        {
            var info = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,," + path));
            return info?.Stream;
        }

        // Flags are read as loose files under Resources/flags/<cc>.svg next to
        // the executable.
        public static ImageSource GetFlagImageSource(string countryCode, double width = 32, double height = 32)
        {
            if (string.IsNullOrEmpty(countryCode)) return null;
            // Example: "US" resolves to Resources/flags/us.svg under the base directory.
            string path = System.IO.Path.Combine(
                System.AppDomain.CurrentDomain.BaseDirectory,
                "Resources", "flags", countryCode.ToLowerInvariant() + ".svg");
            return ConvertSvgToImageSource(path, width, height);
        }

        public static ImageSource GetFlagImageSourceFromResource(string countryCode, double width = 32, double height = 32)
        {
            if (string.IsNullOrEmpty(countryCode)) return null;
            string code = countryCode.ToLowerInvariant();

            // A cached null under the "flag:" key still sends every call to the file fallback,
            // whose own result is cached under its "file:" key.
            return Load("flag:" + code,
                () => OpenResource($"/Resources/flags/{code}.svg"))
                // Fall back to the on-disk copy when the pack resource is absent
                // or unreadable.
                ?? GetFlagImageSource(code, width, height);
        }

        private static string IconFileName(string appName)
        {
            string name = (appName ?? string.Empty).ToLowerInvariant();
            // Example: "Prime" maps to "prime_video"; any other name is just lower-cased, and null
            // becomes empty, which the callers reject.
            return name == "prime" ? "prime_video" : name;
        }

        public static ImageSource GetAppIconImageSource(string appName, double width = 32, double height = 32)
        {
            string name = IconFileName(appName);
            if (string.IsNullOrEmpty(name)) return null;
            string path = System.IO.Path.Combine(
                System.AppDomain.CurrentDomain.BaseDirectory,
                "Resources", "icon", name + ".svg");
            return ConvertSvgToImageSource(path, width, height);
        }

        public static ImageSource GetAppIconImageSourceFromResource(string appName, double width = 32, double height = 32)
        {
            string name = IconFileName(appName);
            if (string.IsNullOrEmpty(name)) return null;

            // The fallback receives the original appName, which IconFileName maps again to the
            // same file name.
            return Load("icon:" + name,
                () => OpenResource($"/Resources/icon/{name}.svg"))
                ?? GetAppIconImageSource(appName, width, height);
        }
    }
}
