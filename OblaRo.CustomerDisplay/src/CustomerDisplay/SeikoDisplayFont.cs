/*
 * Builds a two-level bitmap font for a customer line display by rendering printable ASCII with
 * GDI+ into 9×20 cells. It also encodes text into byte codes that index that font and renders a
 * PNG preview from the same table. Data is built once, on first use of the class. Both Encode and
 * Preview rely on its layout: the solid pixels of code c sit at c, and its anti-aliased edge
 * pixels at c+128.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;

namespace OblaRo.CustomerDisplay
{
    internal static class SeikoDisplayFont
    {
        /// <summary>
        /// Each glyph takes Height rows of two bytes, since 9 columns do not fit in one byte. Codes
        /// First..Last give 223 glyphs, 8920 bytes in all.
        /// </summary>
        internal const int Width = 9, Height = 20, First = 32, Last = 254;
        internal const string Family = "Segoe UI Semibold";
        internal static readonly byte[] Data = Build();

        internal static byte[] Encode(string text, bool edge)
        {
            // Characters outside 32..126 become 63. Setting edge adds 128 to select the
            // faint-pixel glyph, so 'A' (65) encodes as 65 or 193.
            return text.Select(ch => (byte)((ch < 32 || ch > 126 ? 63 : (int)ch) + (edge ? 128 : 0))).ToArray();
        }

        private static byte[] Build()
        {
            var data = new byte[(Last - First + 1) * Height * 2];
            using (var bitmap = new Bitmap(24, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(Family, 16, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                format.FormatFlags |= StringFormatFlags.NoWrap;
                for (var code = 32; code <= 126; code++)
                {
                    g.Clear(Color.Black);
                    var text = ((char)code).ToString();
                    var measured = g.MeasureString(text, font, 100, format).Width;
                    // Clamps the drawn width to 1..8 pixels and centres it in the 9-pixel cell.
                    // For example, a glyph measuring 12 is offset by (9-8)/2 = 0.5 and squeezed
                    // horizontally by 8/12.
                    var width = Math.Min(8f, Math.Max(1f, measured));
                    var state = g.Save();
                    g.TranslateTransform((Width - width) / 2, 0);
                    if (measured > 8) g.ScaleTransform(8 / measured, 1);
                    g.DrawString(text, font, Brushes.White, new PointF(0, 0), format);
                    g.Restore(state);
                    for (var y = 0; y < Height; y++)
                        for (var x = 0; x < Width; x++)
                        {
                            var value = bitmap.GetPixel(x, y).R;
                            // The red channel splits anti-aliased coverage: values below 38 are
                            // dropped, 38..169 go to the edge glyph at code+128, and 170 and above
                            // go to the solid glyph at code.
                            if (value < 38) continue;
                            var channel = code + (value < 170 ? 128 : 0);
                            // Sets bit x%8 of byte x/8 in row y, so column 8 lands in bit 0 of the
                            // row's second byte.
                            data[(channel - 32) * Height * 2 + y * 2 + x / 8] |= (byte)(1 << (x % 8));
                        }
                }
            }

            return data;
        }

        internal static byte[] Preview(string text)
        {
            using (var image = new Bitmap(Math.Max(1, text.Length * Width), Height))
            using (var g = Graphics.FromImage(image))
            {
                g.Clear(Color.White);
                for (var character = 0; character < text.Length; character++)
                {
                    for (var y = 0; y < Height; y++)
                        for (var x = 0; x < Width; x++)
                        {
                            bool Set(int channel)
                            {
                                return (Data[(channel - 32) * Height * 2 + y * 2 + x / 8] & (1 << (x % 8))) != 0;
                            }

                            var ch = text[character];
                            // Solid pixels are drawn dark and edge-only pixels grey; characters
                            // outside 32..126 stay white.
                            if (ch >= 32 && ch <= 126 && Set(ch)) image.SetPixel(character * Width + x, y, Color.FromArgb(22, 48, 68));
                            else if (ch >= 32 && ch <= 126 && Set(ch + 128)) image.SetPixel(character * Width + x, y, Color.FromArgb(128, 142, 153));
                        }
                }

                using (var memory = new MemoryStream())
                {
                    image.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                    return memory.ToArray();
                }
            }
        }
    }
}
