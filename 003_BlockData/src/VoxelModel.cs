/*
 * Stores a voxel model as a dense cube of booleans, intermediateDataDimension cells on each side,
 * and maps each 3D cell to one flat index for reads and writes. Y is shifted up by the slices
 * below zero and clamped to the padded height. Reads treat cells below y 0 as solid and other
 * out-of-range cells as empty.
 */
using System;

namespace BlockData
{
    public class VoxelModel
    {
        public const int AdditionalEmptyHeightOnTop = 30;
        public readonly string Name;
        public readonly int SizeFlat;
        public readonly Point3D RealSize;
        public readonly int intermediateDataDimension;
        public readonly bool[] Data;
        public readonly int HorizontalSlicesBelowZeroCount;
        public readonly bool SkipBordersSmoothing;
        public readonly int SpaceNotToSkipAboveLevel;
        public readonly bool IsSpecialWorldItem;

        public float FillRatio;

        public readonly Point3D OriginalTranslation;
        public readonly float SnowHeightRatio;
        public readonly int SandHeight;

        public VoxelModel(string name, int intermediateDataDimension, Point3D realSize, Microsoft.Xna.Framework.BoundingBox box, bool skipBordersSmoothing, float snowHeightRatio, int sandHeight, bool isSpecialWorldItem, int spaceNotToSkipAboveLevel)
        {
            Name = name;
            this.intermediateDataDimension = intermediateDataDimension;
            this.SizeFlat = intermediateDataDimension * intermediateDataDimension * intermediateDataDimension;
            GC.Collect();
            Data = new bool[SizeFlat];
            // Slices needed to hold geometry below y 0: a box.Min.Y of −2.5 gives (int)2.5 + 1 =
            // 3, and a non-negative minimum gives 0.
            HorizontalSlicesBelowZeroCount = box.Min.Y >= 0 ? 0 : ((int)(-box.Min.Y)) + 1;

            // The height gets 2 extra slices for special world items or AdditionalEmptyHeightOnTop
            // otherwise, and it never drops below WorldItems.MaxHeight.
            Point3D tmp = realSize + Point3D.UnitY * (isSpecialWorldItem ? 2 : AdditionalEmptyHeightOnTop);
            tmp.Y = Math.Max(tmp.Y, WorldItems.MaxHeight);

            RealSize = tmp;
            SkipBordersSmoothing = skipBordersSmoothing;
            IsSpecialWorldItem = isSpecialWorldItem;
            OriginalTranslation = new Point3D((int)box.Min.X, 0, (int)box.Min.Z);
            SnowHeightRatio = snowHeightRatio;
            SandHeight = sandHeight;
            SpaceNotToSkipAboveLevel = spaceNotToSkipAboveLevel;

        }

        public bool IsSolid(int x, int y, int z)
        {
            // The check uses y before the shift, so any negative y reads as solid whatever
            // HorizontalSlicesBelowZeroCount is.
            if (y < 0)
                return true;
            if (x < 0 || x >= intermediateDataDimension || y >= intermediateDataDimension || z < 0 || z >= intermediateDataDimension)
                return false;
            long index = Index1D(x, y, z);
            if (index < 0 || index >= SizeFlat)
                return false;
            return Data[index];
        }

        public void SetSolid(int x, int y, int z, bool value)
        {
            // No range check here, unlike IsSolid.
            long index = Index1D(x, y, z);
            Data[index] = value;
        }

        public long Index1D(int x, int y, int z)
        {
            y += HorizontalSlicesBelowZeroCount;
            y = Math.Min(y, RealSize.Y - 1);
            // The layout is x-major, then z, with y contiguous: a dimension of 10 and no shift
            // puts (1,2,3) at 100 + 30 + 2 = 132.
            return x * intermediateDataDimension * intermediateDataDimension + z * intermediateDataDimension + y;
        }

    }
}
