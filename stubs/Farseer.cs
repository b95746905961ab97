// Stand-in for the parts of the Farseer physics engine that Metaballs uses: a world of static and
// kinematic bodies carrying circle and polygon fixtures, a point query, and the fixture factory.
// There is no rigid-body dynamics, broad phase or contact solver; the fluid stand-in
// (StasisGame.Systems.FluidSystem) reads the fixtures directly to keep its particles out.
using System;
using System.Collections.Generic;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics
{
    /// <summary>
    /// How a body moves. Only Static and Kinematic bodies are made by the game; kinematic ones
    /// are moved by setting Position and Rotation.
    /// </summary>
    public enum BodyType
    {
        Static,
        Kinematic,
        Dynamic,
    }

    /// <summary>
    /// Holds the bodies. Step moves nothing, because the game only makes static bodies and
    /// kinematic bodies that it places itself every frame.
    /// </summary>
    public class World
    {
        private readonly List<Body> m_bodies = new List<Body>();

        public World(Vector2 gravity)
        {
            Gravity = gravity;
        }

        public Vector2 Gravity { get; set; }

        internal List<Body> Bodies
        {
            get { return m_bodies; }
        }

        public void Step(float dt)
        {
        }

        /// <summary>
        /// Returns the first fixture whose shape contains the world point, or null.
        /// </summary>
        public Fixture TestPoint(Vector2 point)
        {
            foreach (var body in m_bodies)
            {
                var local = body.ToLocal(point);
                foreach (var fixture in body.FixtureList)
                {
                    if (fixture.Contains(local))
                    {
                        return fixture;
                    }
                }
            }

            return null;
        }

        public void RemoveBody(Body body)
        {
            m_bodies.Remove(body);
        }

        internal void AddBody(Body body)
        {
            m_bodies.Add(body);
        }
    }

    /// <summary>
    /// A placed set of fixtures. Rotation is in radians about Position.
    /// </summary>
    public class Body
    {
        private readonly List<Fixture> m_fixtures = new List<Fixture>();
        private Vector2 m_position;
        private float m_rotation;
        private float m_cos = 1;
        private float m_sin;

        public Body(World world)
        {
            world.AddBody(this);
        }

        public BodyType BodyType { get; set; }

        public float LinearDamping { get; set; }

        public float AngularDamping { get; set; }

        public float Mass { get; set; }

        public object UserData { get; set; }

        public Vector2 Position
        {
            get { return m_position; }
            set { m_position = value; }
        }

        public float Rotation
        {
            get { return m_rotation; }
            set
            {
                m_rotation = value;
                m_cos = (float) Math.Cos(value);
                m_sin = (float) Math.Sin(value);
            }
        }

        internal List<Fixture> FixtureList
        {
            get { return m_fixtures; }
        }

        public void SetTransformIgnoreContacts(ref Vector2 position, float angle)
        {
            Position = position;
            Rotation = angle;
        }

        /// <summary>
        /// World point to body coordinates.
        /// </summary>
        internal Vector2 ToLocal(Vector2 world)
        {
            var d = world - m_position;
            return new Vector2(m_cos * d.X + m_sin * d.Y, -m_sin * d.X + m_cos * d.Y);
        }

        /// <summary>
        /// Body point to world coordinates.
        /// </summary>
        internal Vector2 ToWorld(Vector2 local)
        {
            return m_position + new Vector2(m_cos * local.X - m_sin * local.Y, m_sin * local.X + m_cos * local.Y);
        }
    }

    /// <summary>
    /// One shape on a body, in body coordinates: a circle (centre and radius) or a polygon, which
    /// is treated as convex.
    /// </summary>
    public class Fixture
    {
        private readonly Body m_body;
        private readonly bool m_isCircle;
        private readonly Vector2 m_centre;
        private readonly float m_radius;
        private readonly Vector2[] m_vertices;
        private readonly Vector2[] m_normals;

        internal Fixture(Body body, Vector2 centre, float radius)
        {
            m_body = body;
            m_isCircle = true;
            m_centre = centre;
            m_radius = radius;
            body.FixtureList.Add(this);
        }

        internal Fixture(Body body, IList<Vector2> vertices)
        {
            m_body = body;
            var count = vertices.Count;
            m_vertices = new Vector2[count];
            m_normals = new Vector2[count];

            // Signed area decides the winding; vertices are stored so that every edge normal
            // (dy, -dx) points outwards.
            var area = 0f;
            for (var i = 0; i < count; i++)
            {
                var a = vertices[i];
                var b = vertices[(i + 1) % count];
                area += a.X * b.Y - b.X * a.Y;
            }

            for (var i = 0; i < count; i++)
            {
                m_vertices[i] = area < 0 ? vertices[count - 1 - i] : vertices[i];
            }

            for (var i = 0; i < count; i++)
            {
                var edge = m_vertices[(i + 1) % count] - m_vertices[i];
                var length = (float) Math.Sqrt(edge.LengthSquared());
                m_normals[i] = length > 0 ? new Vector2(edge.Y / length, -edge.X / length) : new Vector2(0, 0);
            }

            body.FixtureList.Add(this);
        }

        public Body Body
        {
            get { return m_body; }
        }

        /// <summary>
        /// Whether the body-coordinate point lies inside the shape.
        /// </summary>
        internal bool Contains(Vector2 local)
        {
            Vector2 ignored;
            return PushOut(local, 0, out ignored);
        }

        /// <summary>
        /// If the body-coordinate point lies inside the shape grown by skin, gives the nearest
        /// point on the grown surface and answers true; otherwise answers false.
        /// </summary>
        internal bool PushOut(Vector2 local, float skin, out Vector2 outside)
        {
            outside = local;
            if (m_isCircle)
            {
                var d = local - m_centre;
                var reach = m_radius + skin;
                var distSq = d.LengthSquared();
                if (distSq >= reach * reach)
                {
                    return false;
                }

                var dist = (float) Math.Sqrt(distSq);
                var dir = dist > 1e-6f ? d * (1 / dist) : new Vector2(0, -1);
                outside = m_centre + dir * reach;
                return true;
            }

            if (m_vertices.Length < 3)
            {
                return false;
            }

            // Inside a convex polygon every signed edge distance is negative; the edge with the
            // largest one is the nearest surface.
            var best = -1;
            var bestDistance = float.MinValue;
            for (var i = 0; i < m_vertices.Length; i++)
            {
                var distance = Vector2.Dot(local - m_vertices[i], m_normals[i]);
                if (distance >= skin)
                {
                    return false;
                }

                if (distance > bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }

            outside = local + m_normals[best] * (skin - bestDistance);
            return true;
        }
    }
}

namespace FarseerPhysics.Common
{
    /// <summary>
    /// A polygon outline: a list of points.
    /// </summary>
    public class Vertices : List<Vector2>
    {
        public Vertices(int capacity)
            : base(capacity)
        {
        }
    }
}

namespace FarseerPhysics.Factories
{
    /// <summary>
    /// Adds shapes to bodies. Density is accepted and ignored, as nothing is simulated.
    /// </summary>
    public static class FixtureFactory
    {
        public static Fixture AttachCircle(float radius, float density, Body body)
        {
            return new Fixture(body, new Vector2(0, 0), radius);
        }

        /// <summary>
        /// A width × height rectangle centred on the body origin plus offset.
        /// </summary>
        public static Fixture AttachRectangle(float width, float height, float density, Vector2 offset, Body body)
        {
            var w = width / 2;
            var h = height / 2;
            var vertices = new Vertices(4);
            vertices.Add(offset + new Vector2(-w, -h));
            vertices.Add(offset + new Vector2(w, -h));
            vertices.Add(offset + new Vector2(w, h));
            vertices.Add(offset + new Vector2(-w, h));
            return new Fixture(body, vertices);
        }

        /// <summary>
        /// One fixture per listed polygon, each in body coordinates.
        /// </summary>
        public static List<Fixture> AttachCompoundPolygon(List<Vertices> list, float density, Body body)
        {
            var result = new List<Fixture>(list.Count);
            foreach (var vertices in list)
            {
                result.Add(new Fixture(body, vertices));
            }

            return result;
        }
    }
}
