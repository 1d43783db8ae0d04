/*
 * Runs the game's one-time startup in a fixed order. It loads drawing, menu, GUI and update
 * resources, creates the input handler and the free camera, and registers level data with its
 * update, copy and read callbacks. It then prepares the chunk rebuild threads before anything can
 * create chunks, starts the worker threads, music, audio and network callbacks, and restores a
 * saved tank color. Last, it marks loading as finished and requests the intro level.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;

using Maximinus;
using Maximinus.Threading;
using Maximinus.Audio;

using BlockData;

namespace BlockBase
{
    public class ContentLoad
    {
        public static void LoadPermanentThings()
        {
            //LoadPermanentThings Register things, onetime only things, things that are needed throughout the game
            Draws.LoadContent();
            ScreenChoice.LoadContent();

            GUI.LoadContent();

            Updates.LoadContent();
            new Input();
            new QuakeCam(BlockBaseGame.CameraFOVdefault, BlockBaseGame.CameraNearPlane,
                               BlockBaseGame.CameraFarPlane, //camera
                               0.1f, 2f, false);

            // The camera starts disabled; Input.Update only fires the gun while QuakeCam.Enabled
            // is false.
            QuakeCam.Instance.Disable();

            Projectile.LoadContent(Draws.Effect);
            Gun.LoadContent();

            BlockData.LevelData.LoadContent(MaximinusGame.Instance, Draws.Effect, Draws.Effect.DirectionalLight0, Draws.Effect.DirectionalLight1, Draws.Effect.DirectionalLight2, Draws.Effect.DiffuseColor, Draws.Effect.EmissiveColor, Draws.BlockColors, new LevelData.callback(Updates.ResetOnNewLevel_Parallel), null, Updates.NewChunkCopyThread.ReadAndLaunchParallelCopy, ReadLevel.ReadCB, 0, 0);
            
            //call these before reading the level, the reading will create chunks
            ChunkRebuild.RebuildThread.LoadContent();
            // Chunk finalization is sized by RebuildThread.Threads.Length, so
            // RebuildThread.LoadContent must run first to create those threads.
            Chunk.LoadContentRuntime_Finalize(ChunkRebuild.RebuildThread.Threads.Length);
            
            LevelEnvironment.LoadContent();
            Projectile.LoadContent_Finalize();

            SpecialBlocks.LoadContent();
            HiderBlocks.LoadContent();
            Tank.LoadContent();
            Movement.LoadContent();
            Player.LoadContent();
            ChunkRebuild.LoadContent();

            //ManagedThread
            new ManagedThread(3).AddTask(new ThreadTask(BlockData.LevelData.ReadTask));
            // Each of these two managed threads is given a single task at construction, one for
            // level reading and one for parallel updates.
            new ManagedThread(3).AddTask(new ThreadTask(Updates.UpdateParallel));

            Updates.ThreadSave = new ManagedThread(4);

            Updates.NewChunkCopyThread.LoadContent(2);
            ReadLevel.LoadContent();

            string path = "../MusicRockAudionautix";
            List<string> songnames = new List<string>();
            songnames.Add("01-GreenDaze");
            songnames.Add("02-Throwdown");
            songnames.Add("03-WhatsItToYaPunk");
            songnames.Add("04-Rockytop");
            songnames.Add("05-SkinnyLeonard");
            songnames.Add("06-PurpleRider");
            // The folder path is relative, and the six names are passed as a list along with 0.5f
            // and 40.
            SongPlaylist.LoadContent(path, songnames, 0.5f, 40);

            BlockAudio.LoadContent();
            NetCallbacks.LoadContent();
            //load only ONE color, the one used in the menus
            Maximinus.Storage.Initialize("BlocksAndTanksV1");
            int bytesRead;
            byte[] storageBytes = Maximinus.Storage.Load(1, out bytesRead);
            //write the byte that initializes the diffuse color
            if (bytesRead == 1)
            {
                Tank.SetCustomColorAndSendNewColors(Player.LocalPlayer.Index, storageBytes[0]);
                MenusBlock.Garage.ColorChosen = storageBytes[0] / 255f;
            }
            //now that we have finished loading everything, do a garbage collect
            System.GC.Collect();

            //set that we finished
            MaximinusGame.ContentLoadFinished = true;

            Updates.CurrentLevelIndex = Updates.IntroLevelIndex;
            LevelData.Load_SetThreadedEvent(Updates.CurrentLevelIndex);
        }
    }
}
