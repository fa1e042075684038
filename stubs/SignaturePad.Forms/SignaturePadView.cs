// Stand-in for SignaturePad.Forms, used where the real device library can't run.
// Only the members the app calls or its XAML sets, plus AddStroke for the phone host.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat { Png }

    public class ImageConstructionSettings
    {
        public float Padding { get; set; }
        public Color StrokeColor { get; set; } = Color.Black;
        public Color BackgroundColor { get; set; } = Color.White;
        /// <summary>Scale factor of the image against the drawn points.</summary>
        public float DesiredSizeOrScale { get; set; } = 1;
    }

    public class SignaturePadView : View
    {
        readonly List<Point[]> strokes = new List<Point[]>();

        public string PromptText { get; set; }
        public Color ClearTextColor { get; set; }
        public string CaptionText { get; set; }
        public Color CaptionTextColor { get; set; }
        public double CaptionFontSize { get; set; }

        public IEnumerable<IEnumerable<Point>> Strokes => strokes;
        public bool IsBlank => strokes.Count == 0;

        /// <summary>Raised when the pad's clear control empties it.</summary>
        public event EventHandler Cleared;

        public void Clear()
        {
            strokes.Clear();
            Cleared?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Phone host: the user draws one stroke through these points (pad coordinates).</summary>
        public void AddStroke(IEnumerable<Point> points)
        {
            var p = points.ToArray();
            if (p.Length > 0) strokes.Add(p);
        }

        /// <summary>PNG of the strokes cropped to their bounds plus padding, on the background colour; null when blank.</summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, ImageConstructionSettings settings)
        {
            // The format argument is never read, so the stream is always a PNG. The real
            // SignaturePad.Forms can also produce JPEG.
            if (IsBlank) return Task.FromResult<Stream>(null);
            settings = settings ?? new ImageConstructionSettings();
            double scale = settings.DesiredSizeOrScale > 0 ? settings.DesiredSizeOrScale : 1, pad = settings.Padding, r = 1.5 * scale;
            var all = strokes.SelectMany(s => s).ToList();
            double x0 = all.Min(p => p.X), y0 = all.Min(p => p.Y);
            int w = (int)Math.Ceiling((all.Max(p => p.X) - x0) * scale + 2 * pad + 2 * r) + 1;
            int h = (int)Math.Ceiling((all.Max(p => p.Y) - y0) * scale + 2 * pad + 2 * r) + 1;
            var px = new byte[w * h * 3];
            void Fill(int i, Color c) { px[i] = (byte)(c.R * 255); px[i + 1] = (byte)(c.G * 255); px[i + 2] = (byte)(c.B * 255); }
            for (int i = 0; i < px.Length; i += 3) Fill(i, settings.BackgroundColor);
            void Dot(double cx, double cy)
            {
                for (int y = (int)(cy - r); y <= cy + r; y++)
                    for (int x = (int)(cx - r); x <= cx + r; x++)
                        if (x >= 0 && y >= 0 && x < w && y < h && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                            Fill((y * w + x) * 3, settings.StrokeColor);
            }
            foreach (var s in strokes)
                for (int k = 0; k < s.Length; k++)
                {
                    var a = s[k == 0 ? 0 : k - 1]; var b = s[k];
                    double ax = (a.X - x0) * scale + pad + r, ay = (a.Y - y0) * scale + pad + r, bx = (b.X - x0) * scale + pad + r, by = (b.Y - y0) * scale + pad + r;
                    int n = (int)Math.Ceiling(Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay))) + 1;
                    for (int j = 0; j <= n; j++) Dot(ax + (bx - ax) * j / n, ay + (by - ay) * j / n);
                }
            return Task.FromResult<Stream>(new MemoryStream(Png(w, h, px)));
        }

        /// <summary>Writes 8-bit RGB pixels as a PNG file (IHDR, one zlib IDAT, IEND).</summary>
        static byte[] Png(int w, int h, byte[] rgb)
        {
            var raw = new MemoryStream();
            using (var z = new DeflateStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < h; y++) { z.WriteByte(0); z.Write(rgb, y * w * 3, w * 3); }
            uint a = 1, b = 0;
            for (int y = 0; y < h; y++)
            {
                b = (b + a) % 65521;
                for (int i = y * w * 3; i < (y + 1) * w * 3; i++) { a = (a + rgb[i]) % 65521; b = (b + a) % 65521; }
            }
            var idat = new MemoryStream();
            idat.WriteByte(0x78); idat.WriteByte(0x9C);
            raw.WriteTo(idat);
            Be(idat, b << 16 | a);
            var ihdr = new MemoryStream();
            Be(ihdr, (uint)w); Be(ihdr, (uint)h);
            ihdr.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            Chunk(png, "IHDR", ihdr.ToArray()); Chunk(png, "IDAT", idat.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            Be(s, (uint)data.Length);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(td, 0, td.Length);
            uint c = 0xFFFFFFFF;
            foreach (var d in td)
            {
                c ^= d;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            Be(s, ~c);
        }

        static void Be(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    }
}
