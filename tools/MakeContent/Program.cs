using System;
using System.IO;

namespace MakeContent
{
    /// <summary>
    /// Writes the game's content: blank placeholder textures at the sizes the code relies on, silent
    /// sounds and songs, the two content effects (BlockShader.EffectWriter), the box models and the
    /// levels. Run from the repository root (dotnet run --project tools/MakeContent), or pass the
    /// root as the first argument.
    /// The fonts Engine/Font and Engine/FontTitle are built once with MonoGame's content builder
    /// from Fonts/*.spritefont (see Fonts/fonts.mgcb) and kept; this program sets Engine/Font's line
    /// spacing (Fonts.WriteLineSpacing).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : ".";
            WriteAll(Path.Combine(root, "002_BlocksAndTanks"));
        }

        /// <summary>game is the 002_BlocksAndTanks folder: Content/ and MusicRockAudionautix/ go in it.</summary>
        public static void WriteAll(string game)
        {
            string content = Path.Combine(game, "Content");
            Assets.WriteTextures(content);
            Fonts.WriteLineSpacing(content);
            // Effects/Sky and Effects/NVIDIA/FXAA come from the shader stand-in's own writer.
            BlockShader.EffectWriter.WriteContentEffects(content);
            Assets.WriteSounds(content);
            Assets.WriteSongs(Path.Combine(game, "MusicRockAudionautix"));
            Xnb.Save(Path.Combine(content, "Models", "Block.xnb"), Models.Block());
            Xnb.Save(Path.Combine(content, "Models", "Tank1.xnb"), Models.Tank1());
            foreach (int index in Levels.Indices)
            {
                Levels.Write(index, Path.Combine(content, "Levels", "L" + index + ".xnb"));
                Console.WriteLine("Levels/L" + index);
            }
        }
    }

    public static class Assets
    {
        /// <summary>A silent one-second mono Ogg Vorbis file (8 kHz), beside each song's xnb.</summary>
        const string SilentOgg = "T2dnUwACAAAAAAAAAADSWiQnAAAAAEK3FsgBHgF2b3JiaXMAAAAAAUAfAAAAAAAAQB8AAAAAAACZAU9nZ1MAAAAAAAAAAAAA0lokJwEAAAB+kbUMCkT//////////5ADdm9yYmlzNAAAAFhpcGguT3JnIGxpYlZvcmJpcyBJIDIwMjAwNzA0IChSZWR1Y2luZyBFbnZpcm9ubWVudCkAAAAAAQV2b3JiaXMPQkNWAQAAAQAMUhQhJRlTSmMIlVJSKQUdY1BbRx1j1DlGIWQQU4hJGaV7TyqVWErIEVJYKUUdU0xTSZVSlilFHWMUU0ghU9YxZaFzFEuGSQklbE2udBZL6JljljFGHWPOWkqdY9YxRR1jUlJJoXMYOmYlZBQ6RsXoYnwwOpWiQii+x95S6S2FiluKvdcaU+sthBhLacEIYXPttdXcSmrFGGOMMcbF4lMogtCQVQAAAQAAQAQBQkNWAQAKAADCUAxFUYDQkFUAQAYAgAAURXEUx3EcR5IkywJCQ1YBAEAAAAIAACiO4SiSI0mSZFmWZVmWpnmWqLmqL/uuLuuu7eq6DoSGrAQAgAAAGEahdUwqgxBDykOEFGPQM6MQQwxMxhxjTjSkDDKIM8WQMohbLC6oEAShISsCgCgAAMAYxBhiDDnnpGRSIueYlE5KA52j1FHKKJUUS4wZpRJbiTGCzlHqKGWUQoylxYxSibHEVAAAQIADAECAhVBoyIoAIAoAgDAGKYWUQowp5hRziDHlHIMMMcYgZM4p6BiTTkrlnJPOSYkYY84xB5VzTkrnpHLQScmkEwAAEOAAABBgIRQasiIAiBMAMEiSplmaJoqWpomiZ4qq6omiqlqeZ5qeaaqqZ5qqaqqq65qq6sqW55mmZ5qq6pmmqoqm6rqmqrqup6q2bLqqLpuuatuu7Pq2a7u+7qmqbJuqK+um6sq66sq27rq27Uuep6qiqrquZ6quq7qubquua9uaasquqbqybbquLbuybOuuLOu6ZqqubLqqLZuuLOuu7Nq2Ksu6L7qubquyrPuqLPu+bOu67tq68Iuua+uqLOu+Ksu+Mdu28Mu6LhyTJ6qqp6qu65mq66qua9uq69q6ppqubLquLZuqK9uqLOu2K8u2rpmqLJuuK9um68qyKsu+78qybouu6+umLOu6KsvC7uq6Mcy2rfui6+q6Ksu6r8qyrru67vuybgu7pqq6bsqyr5uyrPu2rgvLrNu6Mbqu76uyLfyqLAu/rvvCMus+Y3RdX1dtWRhW2fZ93feVY9Z1YVltW/ldW2e8vm4Mu278yq0Ly7LatrHMuq0sr68bwy7sfFv4lZqq2rbpurpuyrKvy7outHXdV0bX9X3Vtn1flWXft4VfaRvDsIyuq/uqLOvCa8vKL+u6sOzCLyyrbSu/q+vKMNu6sNy+sCy/7gvLqtu+7+q60rV1Zbl9n7Ert/ELAAAYcAAACDChDBQasiIAiBMAQBByDikGoWIKQgihpBBCKhVjUjLmpGTOSSmllBRKSa1iTErmnJTMMSmhlJZKKamEUloqpcQUSmktpdZiSqnFUEprpaTWSkmtpZRiTK3FGDEmJXNOSuaclJJSayWV1jLnKGUOSuogpJRKKq2k1GLmnKQOOisdhNRKKjGVlGILqcRWSmqtpBRjKzHV1FqOIaUYS0qxlZRabTHV1lqrNWJMSuaclMw5KiWl1koqrWXOSeogtNQ5KKmk1GIqKcXKOUkdhJQyyKiUlForqcQSUomttBRjKanF1GKuKcUWQ0ktlpRaLKnE1mKMtbVUUyelxZJSjCWVGFusubbWagylxFZKi7GklFtrMdcWY46hpBZLK7GVlFpsteXYWss1tVRjSq3WFmONMeWUa609p9ZiTTHV2lqsudWWW8y1505Ka6WUFktKMbbWYo0x5hxKaa2kFFspKcbWWq2txVxDKbGV0losqcTYYqy1xVZjaq3GFlutpbVaa629xlZbLq3V3GKsPbWUa6y15lhTbQUAAAw4AAAEmFAGCg1ZCQBEAQAAxjDGGIRGKceck9Io5ZxzUirnIISQUuYchBBSypyDUEpLmXMQSkkplJJSaq2FUlJqrbUCAAAKHAAAAmzQlFgcoNCQlQBAKgCAwXE0TRRV1XV9X7EsUVRV15Vt41csTRRVVXZtW/g1UVRV17Vt2xZ+TRRVVXZl2baFoqq6sm3bsm4Lw6iqrmvbsm3rqK6r27qt27ovVF1Zlm1bt3Ud17Z13fZ1XfgZs23rtm7rvvAjDEff+CHk4/t0QggAAE9wAAAqsGF1hJOiscBCQ1YCABkAAIAxShmFGDNIMaYYY0wxxpgAAIABBwCAABPKQKEhKwKAKAAAwDnnnHPOOeecc84555xzzjnnnHOOMcYYY4wxxhhjjDHGGGOMMcYYY4wxxhhjjDHGGGNMAMBOhAPAToSFUGjISgAgHAAAQAghKSmllFJKEVPOQUkppZRSqhSDjEpKKaWUUqQUdZRSSimllCKloKSSUkoppZRJSSmllFJKKaWMOkoppZRSSimllFJKKaWUUkoppZRSSimllFJKKaWUUkoppZRSSimllFJKKaWUUkoppZRSSimllFJKKaWUUkoppZRSSimlVEoppZRSSimllFJKKaUUAGDy4AAAlWDjDCtJZ4WjwYWGrAQAcgMAAIUYgxBCaa2kVFJKJVXOQSgllJRKSimVlFKqmIMQSiqppZJSSim10kEooZRQSikllFJKKCWEEEoJoZRUQiuphFJKB6GEEkIpoYRUSikllM5BKCGFDkJJpZTUQkgddFRSKSGVUkopJaWUOgihlJJSSy2VUlpKqXQSUimpldRSaqm1klIJoaRWSkklpdJaSSW1EkpJJaWUUksphVRSSSWEklIqJbWWWkqptdZSSKmVlFJKqaXUUkolpZBKSqmUklJqJZWUUmohlZRKSSmk1EoppaRUQkmppVJaSi21lEpJqbRUUkmllJRKSSmlUkpLKaUSSkqppZRaSSmFklJKKZWSUksltVRKCiWllFJJqbSUUksplZJSAQBABw4AAAFGVFqInWZceQSOKGSYgAIAAEAAQIAJIDBAUDAKQYAwAgEAAAAAwAAAHwAARwEQEdGcwQFCgsICQ4PDAwAAAAAAAAAAAAAAgE9nZ1MABEAfAAAAAAAA0lokJwIAAABy6ayKIQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA==";

        public static void WriteTextures(string content)
        {
            // Premultiplied RGBA. Sizes the code relies on: see the notes on each line.
            var panel = new byte[] { 20, 20, 28, 200 };
            var clear = new byte[] { 0, 0, 0, 0 };
            var white = new byte[] { 255, 255, 255, 255 };
            // Menu button cell and panel background; 8.333 x 1.083 world units for W x H, lobby rows of H.
            Texture(content, "UI/gunBG", 300, 39, panel);
            // Controls panel: labels at its own pixels up to (628, 613).
            Texture(content, "UI/controls", 720, 660, panel);
            Texture(content, "UI/GameName", 400, 120, panel);
            // HUD atlas: 6 x 3 cells of 300 x 64 (texts such as "WAITING FOR PLAYERS" at the cell centres).
            Texture(content, "UI/Buttons/GunsButtons", 1800, 192, panel);
            Texture(content, "UI/IconClock", 32, 32, white);
            Texture(content, "UI/IconDeath", 32, 32, white);
            Texture(content, "UI/IconHost", 24, 24, white);
            Texture(content, "UI/IconMic", 24, 24, white);
            // Drawn unscaled at (0, 0) over the 1280 x 720 view, with alpha = zoom.
            Texture(content, "UI/SniperOverlay", 1280, 720, clear);
            Texture(content, "UI/SniperOverlayMG", 1280, 720, clear);
            // Flag picture, drawn into a 60 x 60 flag cell.
            Texture(content, "UI/MyFace", 64, 64, new byte[] { 128, 128, 128, 255 });
            // One thumbnail per level file (0..8), 221 x 158, drawn at native size on the load screen.
            for (int i = 0; i < 9; i++)
                Texture(content, "UI/LevelThumbs/thumb" + i, 221, 158, new byte[] { (byte)(40 + 20 * i), 120, (byte)(200 - 15 * i), 255 });
            // Shader textures, UV 0..1 per tile.
            Texture(content, "Clouds/skyBox", 64, 64, new byte[] { 235, 240, 250, 255 });
            Texture(content, "Clouds/waterBox", 64, 64, new byte[] { 40, 90, 160, 255 });
            // Engine splash, authored for a 1920-wide layout; also the credits panel image (850 wide,
            // keeping aspect, with 14 lines of text of Engine/Font's spacing below it, all on screen),
            // so it is wide rather than 16:9.
            Texture(content, "Engine/Splash", 1920, 540, new byte[] { 16, 24, 40, 255 });
            Texture(content, "Engine/SplashLoadInside", 1000, 40, new byte[] { 230, 230, 230, 255 });
            // The load bar frame is drawn over the fill: a 4-pixel border, clear inside.
            TextureFrame(content, "Engine/SplashLoadBG", 1000, 40, 4, white);
        }

        static void Texture(string content, string name, int width, int height, byte[] rgba)
        {
            var pixels = new byte[width * height * 4];
            for (int i = 0; i < pixels.Length; i += 4)
                Buffer.BlockCopy(rgba, 0, pixels, i, 4);
            Save(content, name, width, height, pixels);
        }

        static void TextureFrame(string content, string name, int width, int height, int border, byte[] rgba)
        {
            var pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (x < border || y < border || x >= width - border || y >= height - border)
                        Buffer.BlockCopy(rgba, 0, pixels, (y * width + x) * 4, 4);
            Save(content, name, width, height, pixels);
        }

        static void Save(string content, string name, int width, int height, byte[] pixels)
        {
            Xnb.Save(Path.Combine(content, name + ".xnb"), Xnb.Build(new[] { Xnb.Texture2DReader }, 0, w =>
            {
                w.Write7BitEncodedInt(1);
                w.Write(0); // SurfaceFormat.Color
                w.Write(width); w.Write(height);
                w.Write(1); // mip levels
                w.Write(pixels.Length);
                w.Write(pixels);
            }, true));
        }

        /// <summary>SFX/*: 0.1 s of 16-bit mono silence at 8 kHz.</summary>
        public static void WriteSounds(string content)
        {
            const int rate = 8000, samples = 800;
            foreach (var name in new[] { "FireRocket", "ExplosionRocket", "FireBuilder", "ExplosionTank", "Kaching", "FireMG" })
                Xnb.Save(Path.Combine(content, "SFX", name + ".xnb"), Xnb.Build(new[] { Xnb.SoundEffectReader }, 0, w =>
                {
                    w.Write7BitEncodedInt(1);
                    w.Write(18);
                    w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
                    w.Write((short)2); w.Write((short)16); w.Write((short)0);
                    w.Write(samples * 2);
                    w.Write(new byte[samples * 2]);
                    w.Write(0); w.Write(samples);
                    w.Write(samples * 1000 / rate);
                }, false));
        }

        public static readonly string[] SongNames = { "01-GreenDaze", "02-Throwdown", "03-WhatsItToYaPunk", "04-Rockytop", "05-SkinnyLeonard", "06-PurpleRider" };

        /// <summary>Each song is an xnb naming its .ogg file beside it, and its length in ms.</summary>
        public static void WriteSongs(string folder)
        {
            byte[] ogg = Convert.FromBase64String(SilentOgg);
            foreach (var name in SongNames)
            {
                Xnb.Save(Path.Combine(folder, name + ".xnb"), Xnb.Build(new[] { Xnb.SongReader, Xnb.Int32Reader }, 0, w =>
                {
                    w.Write7BitEncodedInt(1);
                    w.Write(name + ".ogg");
                    w.Write7BitEncodedInt(2);
                    w.Write(1000);
                }, false));
                File.WriteAllBytes(Path.Combine(folder, name + ".ogg"), ogg);
            }
        }
    }
}
