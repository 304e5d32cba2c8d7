/*
 * Axis-aligned box in Length units whose X/Y overlap test decides whether two bases collide. The
 * parameterless constructor fills X and Y with the extreme Length values, and a box holding any of
 * them never collides.
 */
using Telvanex.Shared;
using Telvanex.Shared.Units;
using System;

namespace Telvanex.Actions.Print3D
{
    public class BoundingBox
    {
        public Length MaxX;
        public Length MaxY;
        public Length MinX;
        public Length MinY;
        public Length MaxZ;
        public Length MinZ;


        public BoundingBox()
        {
            MinX = Length.MIN_VALUE;
            MinY = Length.MIN_VALUE;
            MaxX = Length.MAX_VALUE;
            MaxY = Length.MAX_VALUE;
        }

        public BoundingBox(Length minX, Length maxX, Length minY, Length maxY, Length minZ, Length maxZ)
        {
            MaxX = maxX;
            MaxY = maxY;
            MinX = minX;
            MinY = minY;
            MaxZ = maxZ;
            MinZ = minZ;
        }

        /// <summary>
        /// Z is ignored and the comparisons are strict, so boxes that only touch do not collide:
        /// for X ranges 0..10 and 10..20, MaxX 10 &gt; MinX 10 is false.
        /// </summary>
        public bool CheckForCollisionBetweenTwoBases(BoundingBox BB2)
        {
            if (Length.MIN_VALUE.Equals(MinY) || Length.MIN_VALUE.Equals(MinX) || Length.MAX_VALUE.Equals(MaxX) || Length.MAX_VALUE.Equals(MaxY) || Length.MIN_VALUE.Equals(BB2.MinY) || Length.MIN_VALUE.Equals(BB2.MinX) || Length.MAX_VALUE.Equals(BB2.MaxX) || Length.MAX_VALUE.Equals(BB2.MaxY))
            {
                return false;
            }
            if (MinX < BB2.MaxX && MaxX > BB2.MinX && MinY < BB2.MaxY && MaxY > BB2.MinY)
            {
                return true;
            }
            return false;
        }
    }
}
