/*
 * Lets the content pipeline build a LevelData by passing the reader to its constructor.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace BlockData
{
    public class LevelReader : ContentTypeReader<LevelData>
    {
        public static bool ReadingNonLevel = false;

        protected override LevelData Read(ContentReader input, LevelData existingInstance)
        {
            return new LevelData(input);
        }
    }
}
