using System;
using System.IO;
using System.Text;

namespace OblaRo.CustomerDisplay
{
    /// <summary>
    /// Turns a GFX1 frame into the command bytes of the DSP-A01 colour screen (480 x 272). Every
    /// command has the display's "LD1" framing: 1F 4C 44 31, the payload length as four
    /// little-endian bytes, then a three-letter operation and its operands. The screen is laid out
    /// on the 9 x 20 cells of SeikoDisplayFont: 53 columns, rows 22 pixels apart.
    /// </summary>
    internal sealed class SeikoGraphicLayout
    {
        const int Columns = 53, Left = 2, Top = 6, RowHeight = 22;
        static readonly byte[] Foreground = { 255, 255, 255 };
        readonly string company;
        bool fontSent;

        SeikoGraphicLayout(string company)
        {
            this.company = company;
        }

        internal static SeikoGraphicLayout Prepare(string printer, string company)
        {
            // The glyph table is built on its first use, here, so a missing font engine fails while
            // the design is prepared instead of on the first frame.
            GC.KeepAlive(SeikoDisplayFont.Data);
            return new SeikoGraphicLayout(Clean(company));
        }

        /// <summary>
        /// Fields as CustomerDisplayGraphicFrame parses them: store, title and item count at 0-2,
        /// four items of description, quantity and amount at 3-14, subtotal and tax at 15-16, the
        /// balance label and amount at 17-18, a footer at 19 and the state at 20.
        /// </summary>
        internal byte[] Render(string[] fields)
        {
            using (MemoryStream commands = new MemoryStream())
            {
                Begin(commands, Background(fields[20]));
                Text(commands, 0, Center(fields[0]), fields[20]);
                Text(commands, 1, Center(fields[1]), fields[20]);
                Text(commands, 2, fields[2], fields[20]);
                for (int item = 0; item < 4; item++)
                {
                    string description = Fit(fields[3 + item * 3], 34);
                    Text(commands, 3 + item, description + Right(fields[4 + item * 3], 40 - description.Length) + Right(fields[5 + item * 3], Columns - 40), fields[20]);
                }
                Text(commands, 8, Pair("Subtotal", fields[15]), fields[20]);
                Text(commands, 9, Pair("Tax", fields[16]), fields[20]);
                Text(commands, 10, Pair(fields[17], fields[18]), fields[20]);
                Text(commands, 11, Center(fields[19]), fields[20]);
                return commands.ToArray();
            }
        }

        /// <summary>
        /// A plain 40 x 8 text frame, which has no GFX1 fields: its eight rows one under another on
        /// the neutral background.
        /// </summary>
        internal byte[] RenderText(string frame)
        {
            using (MemoryStream commands = new MemoryStream())
            {
                Begin(commands, Background(""));
                for (int row = 0; row < 8; row++) Text(commands, row, frame.Substring(row * 40, 40), "");
                return commands.ToArray();
            }
        }

        /// <summary>The screen left behind when the session ends: the store name alone.</summary>
        internal byte[] StandbyCommands()
        {
            using (MemoryStream commands = new MemoryStream())
            {
                Begin(commands, Background("closed"));
                Text(commands, 5, Center(company), "closed");
                return commands.ToArray();
            }
        }

        void Begin(MemoryStream commands, byte[] background)
        {
            // The glyphs go to the display once per session, ahead of the first screen.
            if (!fontSent)
            {
                byte[] font = new byte[4 + SeikoDisplayFont.Data.Length];
                font[0] = SeikoDisplayFont.Width; font[1] = SeikoDisplayFont.Height; font[2] = SeikoDisplayFont.First; font[3] = SeikoDisplayFont.Last;
                Buffer.BlockCopy(SeikoDisplayFont.Data, 0, font, 4, SeikoDisplayFont.Data.Length);
                Command(commands, "FNT", font);
                fontSent = true;
            }
            Command(commands, "CLR", background);
        }

        static void Text(MemoryStream commands, int row, string text, string state)
        {
            text = Fit(text, Columns).TrimEnd();
            if (text.Length == 0) return;
            // Each text goes twice to the same place: the solid glyphs in white, then their
            // anti-aliased edges (the code + 128 channel) halfway between white and the background.
            byte[] background = Background(state);
            byte[] edge = { (byte)((background[0] + 255) / 2), (byte)((background[1] + 255) / 2), (byte)((background[2] + 255) / 2) };
            foreach (bool edges in new[] { false, true })
            {
                byte[] codes = SeikoDisplayFont.Encode(text, edges);
                byte[] operands = new byte[7 + codes.Length];
                int x = Left, y = Top + row * RowHeight;
                operands[0] = (byte)x; operands[1] = (byte)(x >> 8); operands[2] = (byte)y; operands[3] = (byte)(y >> 8);
                Buffer.BlockCopy(edges ? edge : Foreground, 0, operands, 4, 3);
                Buffer.BlockCopy(codes, 0, operands, 7, codes.Length);
                Command(commands, "TXT", operands);
            }
        }

        static void Command(MemoryStream commands, string operation, byte[] operands)
        {
            int length = 3 + operands.Length;
            commands.Write(new byte[] { 0x1F, 0x4C, 0x44, 0x31, (byte)length, (byte)(length >> 8), (byte)(length >> 16), (byte)(length >> 24) }, 0, 8);
            commands.Write(Encoding.ASCII.GetBytes(operation), 0, 3);
            commands.Write(operands, 0, operands.Length);
        }

        static byte[] Background(string state)
        {
            switch (state)
            {
                case "sale": return new byte[] { 16, 42, 66 };
                case "paid": return new byte[] { 18, 92, 52 };
                case "refund": return new byte[] { 128, 52, 16 };
                case "pending": return new byte[] { 120, 90, 10 };
                default: return new byte[] { 22, 48, 68 };
            }
        }

        static string Fit(string text, int width) { return text.Length <= width ? text : text.Substring(0, width); }
        static string Right(string text, int width) { return Fit(text, width).PadLeft(width); }
        static string Center(string text) { text = Fit(text, Columns); return text.PadLeft((Columns + text.Length) / 2); }
        static string Pair(string label, string value)
        {
            // A row without a value stays empty, so a closed or welcome screen shows no labels.
            if (value.Length == 0) return "";
            value = Fit(value, Columns - 1);
            return Fit(label, Columns - value.Length - 1).PadRight(Columns - value.Length) + value;
        }
        static string Clean(string text)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char character in text ?? "") builder.Append(character >= ' ' && character <= '~' ? character : ' ');
            return builder.ToString().Trim();
        }
    }
}
