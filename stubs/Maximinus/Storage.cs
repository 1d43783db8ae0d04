// Stand-in for the engine's save storage (Maximinus.Storage): the bytes live in one file in the
// user's data folder, or in the folder named by BLOCKSANDTANKS_SAVE_DIR when that is set.
using System;
using System.IO;

namespace Maximinus
{
    public static class Storage
    {
        private static readonly object gate = new object();
        private static string path;

        public static void Initialize(string containerName)
        {
            string dir = Environment.GetEnvironmentVariable("BLOCKSANDTANKS_SAVE_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), containerName);
            lock (gate) path = Path.Combine(dir, "save.dat");
        }

        /// <summary>Up to maxBytes bytes of the save; bytesRead is 0 when there is none.</summary>
        public static byte[] Load(int maxBytes, out int bytesRead)
        {
            byte[] data = new byte[maxBytes];
            bytesRead = 0;
            lock (gate)
            {
                if (path == null || !File.Exists(path)) return data;
                using (FileStream f = File.OpenRead(path))
                {
                    int n;
                    while (bytesRead < maxBytes && (n = f.Read(data, bytesRead, maxBytes - bytesRead)) > 0) bytesRead += n;
                }
            }
            return data;
        }

        /// <summary>Replaces the save; called from a worker thread.</summary>
        public static void Save(byte[] data)
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                File.WriteAllBytes(temp, data);
                File.Move(temp, path, true);
            }
        }
    }
}
