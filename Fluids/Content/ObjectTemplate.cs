/*
 * Holds one object element's type, size, health, material and collision outlines, as built by
 * LoadObject.
 */
using System;
using ElmeTro.Utility;

namespace Fluids.Content
{
    public class ObjectTemplate
    {
        public readonly String    ID;
        /// <summary>
        /// ObjectType and ShapeType are both nonzero when built by LoadObject.
        /// </summary>
        public readonly int       ObjectType;
        public readonly int       ShapeType;
        public readonly int       Health;
        public readonly int       Width;
        public readonly int       Height;
        /// <summary>
        /// One array of points per outline, in document order; it can be empty. readonly covers
        /// only the reference, so the arrays can still be changed.
        /// </summary>
        public readonly Vector2[][]  Shapes;
        public readonly String    Material;

        public ObjectTemplate(String id, int objectType, int shapeType, int health, int width, int height, String material, Vector2[][] shapes)
        {
            ID = id;
            ObjectType = objectType;
            ShapeType = shapeType;
            Width = width;
            Health = health;
            Height = height;
            Material = material;
            Shapes = shapes;
        }
    }
}
