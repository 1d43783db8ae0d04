using System;
using System.Buffers.Binary;
using System.IO;

namespace MakeContent
{
    /// <summary>
    /// The line spacing of Engine/Font. MonoGame's content builder (Fonts/fonts.mgcb) gives a font
    /// the line spacing of the typeface, which is also the height of every glyph cell: 26 pixels for
    /// DejaVu Sans Bold 17. The game lowers Engine/Font's line spacing by 10 when it starts, which its
    /// own font had to spare and DejaVu has not (the lines of a panel would overlap), so Engine/Font is
    /// stored with its cell height plus those 10: the game then draws its lines at the cell height.
    /// Engine/FontTitle, which the game keeps as it is, stays as the builder made it. Running this
    /// again on the font it wrote gives the same file.
    /// </summary>
    public static class Fonts
    {
        /// <summary>What the game takes off Engine/Font's line spacing (BlockBaseGame.cs, Initialize).</summary>
        public const int LoweredByTheGame = 10;

        public static void WriteLineSpacing(string content)
        {
            string path = Path.Combine(content, "Engine", "Font.xnb");
            byte[] xnb = File.ReadAllBytes(path);
            byte[] data = Xnb.Unpack(xnb);
            int cellHeight;
            int at = LineSpacingOffset(data, out cellHeight);
            BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(at), cellHeight + LoweredByTheGame);
            Xnb.Save(path, Xnb.Pack(data, true));
            Console.WriteLine("Engine/Font line spacing " + (cellHeight + LoweredByTheGame));
        }

        /// <summary>
        /// Where the line spacing is in a SpriteFont xnb's content (manifest, no shared resource, the
        /// font: texture, glyph rectangles, cropping rectangles, characters, then the line spacing), and
        /// the tallest glyph cell (the height of the cropping rectangles).
        /// </summary>
        static int LineSpacingOffset(byte[] data, out int cellHeight)
        {
            var stream = new MemoryStream(data);
            var r = new BinaryReader(stream, System.Text.Encoding.UTF8);
            for (int readers = r.Read7BitEncodedInt(); readers > 0; readers--)
            {
                r.ReadString();
                r.ReadInt32();
            }
            r.Read7BitEncodedInt(); // shared resources: none
            r.Read7BitEncodedInt(); // SpriteFont
            r.Read7BitEncodedInt(); // Texture2D: format, width, height, then each level's size and pixels
            r.ReadInt32(); r.ReadInt32(); r.ReadInt32();
            for (int levels = r.ReadInt32(); levels > 0; levels--)
                stream.Seek(r.ReadInt32(), SeekOrigin.Current);
            r.Read7BitEncodedInt(); // the glyphs' rectangles in the texture
            stream.Seek(r.ReadInt32() * 16, SeekOrigin.Current);
            r.Read7BitEncodedInt(); // cropping: x, y, width, height of each glyph's cell
            cellHeight = 0;
            for (int glyphs = r.ReadInt32(); glyphs > 0; glyphs--)
            {
                r.ReadInt32(); r.ReadInt32(); r.ReadInt32();
                cellHeight = Math.Max(cellHeight, r.ReadInt32());
            }
            r.Read7BitEncodedInt(); // the characters
            for (int chars = r.ReadInt32(); chars > 0; chars--)
                r.ReadChar();
            return (int)stream.Position;
        }
    }
}
