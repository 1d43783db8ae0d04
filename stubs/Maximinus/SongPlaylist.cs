// Stand-in for the engine's music playlist (Maximinus.Audio.SongPlaylist): plays the songs one
// after another through MediaPlayer and starts again at the first; audio failures only log.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Media;

namespace Maximinus.Audio
{
    public static class SongPlaylist
    {
        private static readonly List<Song> songs = new List<Song>();
        private static int current = -1;
        private static bool failed;

        /// <summary>Songs are loaded as folder/name through the engine's content manager.
        /// The last argument's meaning is unknown; it is not used.</summary>
        public static void LoadContent(string folder, List<string> songNames, float volume, int unknown)
        {
            foreach (string name in songNames)
            {
                try { songs.Add(MaximinusGame.ContentManager.Load<Song>(folder + "/" + name)); }
                catch (Exception e) { Utils.DebugOut(e); }
            }
            try
            {
                MediaPlayer.IsRepeating = false;
                MediaPlayer.Volume = volume;
            }
            catch (Exception e) { Fail(e); }
            Update();
        }

        /// <summary>Called every frame: starts the next song once the current one has ended.</summary>
        internal static void Update()
        {
            if (failed || songs.Count == 0) return;
            try
            {
                if (MediaPlayer.State != MediaState.Stopped) return;
                current = (current + 1) % songs.Count;
                MediaPlayer.Play(songs[current]);
            }
            catch (Exception e) { Fail(e); }
        }

        private static void Fail(Exception e)
        {
            failed = true;
            Utils.DebugOut(e);
        }
    }
}
