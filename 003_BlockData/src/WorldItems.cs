/*
 * Loads the placed world items of a level into the static Items list, each with a type, a mirror
 * orientation and an integer position. ReadItemsFile first reads the height of every item type
 * from that type's own file. It then parses the level's items file, where a line starting with "o"
 * names an item and the next line gives its position. Along the way it tracks MaxHeight, the
 * highest top reached by any item. Errors in the level's items file are reported through the
 * message callback and then rethrown.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System;
using System.Linq;
using Microsoft.Xna.Framework;

namespace BlockData
{
    public struct WorldItems
    {
        static LevelData.BuildMessageCallback messageCB;

        public readonly TypeT Type;

        public readonly OrientationT Orientation;

        public readonly Point3D Position;

        /// <summary>
        /// Values run from 0 without gaps; ReadItemsFile and ParseType step through them until a
        /// value is undefined.
        /// </summary>
        public enum TypeT
        {

            TREE = 0,
            TREEPALM = 1,
            TREEPINE = 2,
            TREEPINESNOW = 3,

            DRAGON = 4,
            DRAGONFIRE,

            CASTLEA = 6,

            COLISE = 7,

            TMPA = 8, // test opt
            TMPB,
            TMPC,
            TMPD,
            TMPE,
            TMPF,
            TMPG,
            TMPH,
            TMPI,
            TMPJ,
            TMPK,
            TMPM,
            TMPN,
            TMPO,
            TMPP,
            TMPQ,
            TMPR,
            TMPS,
            TMPT,
            TMPU,
            TMPV,
            TMPW,
            TMPX,
            TMPY,
            TMPZ,
            TMPL,
        }


        static readonly string path = @"X:/Devel/Data/TankBlocky/Levels/";

        public static string PathOf(TypeT typeTransformed)
        {
            return "X:/Devel/Data/TankBlocky/WorldItems/" + typeTransformed.ToString() + ".worldItem";
        }

        public static List<WorldItems> Items = new List<WorldItems>();

        /// <summary>
        /// Chosen by the digit at the end of an item's name, 0 to 3.
        /// </summary>
        public enum OrientationT
        {
            Default = 0,
            MirrorX = 1,
            MirrorZ = 2,
            MirrorXnZ = 3,
        };

        /// <summary>
        /// Highest item top found by the last ReadItemsFile, always rounded up to an even number.
        /// </summary>
        public static int MaxHeight = 0;

        /// <summary>
        /// The fixed seed makes tree orientations follow the same sequence on every run that parses
        /// the same items in the same order.
        /// </summary>
        static Random Random = new Random(0);

        public static void ReadItemsFile(string voxelModelName, LevelData.BuildMessageCallback messageCBparam, bool isSpecialWorldItem)
        {
            int itemTypeIndex = 0;
            List<int> worldItemsHeights = new List<int>();

            // Heights are added in enum order, so worldItemsHeights[(int)type] is that type's
            // height.
            while (Enum.IsDefined(typeof(TypeT), itemTypeIndex))
            {
                BinaryReader binaryReader = null;
                try
                {
                    Stream itemStream = new StreamReader(PathOf((TypeT)itemTypeIndex)).BaseStream;
                    binaryReader = new BinaryReader(itemStream);

                    // Each item file starts with two 32-bit values, a version and then a height;
                    // only the height is kept.
                    int version = binaryReader.ReadInt32();
                    int itemHeightThis = binaryReader.ReadInt32();
                    worldItemsHeights.Add(itemHeightThis);

                    try
                    {
                        binaryReader.Close();
                    }
                    catch (Exception ex) { }
                }
                catch (Exception e)
                {
                    // A type whose file is missing or unreadable gets height 0, which keeps later
                    // list slots aligned with their types.
                    worldItemsHeights.Add(0);
                    if (binaryReader != null)
                        binaryReader.Close();
                }

                itemTypeIndex++;
            }

            // The callback is stored and Items cleared even for special items, which return with
            // an empty list and MaxHeight 0.
            messageCB = messageCBparam;
            Items.Clear();

            MaxHeight = 0;

            if (isSpecialWorldItem)
                return;

            string fileName = path + voxelModelName + "items.obj";
            StreamReader reader = null;
            try
            {
                if (!File.Exists(fileName))
                    throw new Exception("**** ERROR **** items file " + fileName + " not found");


                reader = new StreamReader(fileName);
                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();

                    string[] vertex = line.Split(' ');
                    // Only object lines are used; the very next line is taken as the position,
                    // with tokens 1 to 3 as X, Y and Z.
                    if (vertex[0] == "o")
                    {
                        OrientationT orientation;
                        TypeT type;
                        ParseName(vertex[1], out type, out orientation);

                        string lineNext = reader.ReadLine();
                        var position = ParsePosition(lineNext.Split(' '));

                        WorldItems worldItem = new WorldItems(type, orientation, Point3D.ConvertFromFloat(position));
                        Items.Add(worldItem);

                        int itemHeight = 0;

                        itemHeight = worldItemsHeights[(int)worldItem.Type];

                        // Example: an item at Y = 10 with height 7 reaches 17, which is rounded up
                        // to 18.
                        MaxHeight = Math.Max(MaxHeight, worldItem.Position.Y + itemHeight);
                        if (MaxHeight % 2 == 1)
                            MaxHeight++;
                    }
                }
                reader.Close();
            }
            catch (Exception e)
            {
                if (reader != null)
                    reader.Close();
                // The message goes to the callback before the exception is rethrown to the caller.
                messageCB(e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Keeps the part before the first '_' and then before the first '.'. Its last character is
        /// the orientation digit and the rest is the type name, so "DRAGON2_a.001" gives DRAGON and
        /// MirrorZ. TREE ignores the digit and takes a random orientation.
        /// </summary>
        private static void ParseName(string name, out TypeT type, out OrientationT orientation)
        {
            name = name.Split('_')[0];
            name = name.Split('.')[0];

            type = ParseType(name.Substring(0, name.Length - 1));

            if (type == TypeT.TREE)
                orientation = (OrientationT)Random.Next(4);
            else
                orientation = (OrientationT)int.Parse(name.Substring(name.Length - 1, 1));
        }

        /// <summary>
        /// Needs an exact, case-sensitive match with an enum name, and throws when none matches.
        /// </summary>
        private static TypeT ParseType(string typeAsString)
        {
            for (TypeT type = TypeT.TREE; Enum.IsDefined(typeof(TypeT), type); type++)
                if (type.ToString() == typeAsString)
                    return type;

            string message = "**** ERROR **** could not parse type of " + typeAsString;
            throw new Exception(message);
        }

        /// <summary>
        /// Invariant culture makes a '.' decimal point parse the same in any locale.
        /// </summary>
        private static Vector3 ParsePosition(string[] vertex)
        {
            return new Vector3(
                float.Parse(vertex[1], CultureInfo.InvariantCulture),
                float.Parse(vertex[2], CultureInfo.InvariantCulture),
                float.Parse(vertex[3], CultureInfo.InvariantCulture));
        }

        public WorldItems(TypeT type, OrientationT orientation, Point3D position)
        {
            this.Type = type;
            this.Orientation = orientation;
            this.Position = position;
        }
    }
}
