// Stand-in for the particle fluid (StasisGame.Systems.FluidSystem) that Metaballs drives. A small
// position-based particle fluid: gravity and damping move the particles, particles closer than
// the interaction distance are pushed apart so the fluid keeps its volume, and the fixtures of the
// world (static or kinematic, at their current position and rotation) push them back out.
using System;
using System.Collections.Generic;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

namespace StasisGame.Systems
{
    /// <summary>
    /// One fluid particle, in simulation units. velocity is in simulation units per second and
    /// may be set from outside; the simulation carries it on.
    /// </summary>
    public class Particle
    {
        public Vector2 position;
        public Vector2 velocity;
    }

    /// <summary>
    /// The fluid. Update advances one fixed step of 1/60 s. Positions are in simulation units
    /// (field units × 0.1).
    /// </summary>
    public class FluidSystem
    {
        /// <summary>Simulation units per field unit.</summary>
        private const float s_scale = 0.1f;
        /// <summary>Length of one Update, in seconds.</summary>
        private const float s_timeStep = 1f / 60f;
        /// <summary>Update is split into this many substeps against tunnelling.</summary>
        private const int s_substeps = 2;
        /// <summary>Constraint passes per substep.</summary>
        private const int s_iterations = 3;
        /// <summary>The gravity given to SetGravity is multiplied by this.</summary>
        private const float s_gravityScale = 8f;
        /// <summary>Fraction of the velocity lost per second.</summary>
        private const float s_damping = 0.5f;
        /// <summary>Speed limit, in simulation units per second (0.1 per substep).</summary>
        private const float s_maxSpeed = 12f;
        /// <summary>Particles are kept at least this far apart.</summary>
        private const float s_interaction = 0.45f;
        /// <summary>Share of the overlap undone per constraint pass.</summary>
        private const float s_stiffness = 0.5f;
        /// <summary>Most a pair is pushed apart in one pass, so that packed drops spread gently.</summary>
        private const float s_maxShift = 0.01f;
        /// <summary>Velocity share exchanged per second with neighbours, so drops settle together.</summary>
        private const float s_viscosity = 2f;
        /// <summary>Fraction of the velocity lost per second by a particle touching a fixture.</summary>
        private const float s_friction = 2f;
        /// <summary>Particles stay this far off fixture surfaces.</summary>
        private const float s_skin = 0.02f;
        /// <summary>Largest offset added to a new particle, so that grids of drops do not stay stacked.</summary>
        private const float s_jitter = 0.01f;

        private readonly World m_world;
        private readonly float m_width;
        private readonly float m_height;
        private readonly List<Particle> m_particles = new List<Particle>();
        private Vector2 m_gravity;
        private Vector2[] m_previous = new Vector2[0];
        /// <summary>How far the particles were pushed apart from each other in this substep.</summary>
        private Vector2[] m_pushed = new Vector2[0];
        private bool[] m_touching = new bool[0];
        private int m_created;

        public FluidSystem(World world, int width, int height)
        {
            m_world = world;
            m_width = width * s_scale;
            m_height = height * s_scale;
        }

        public Particle CreateParticle(Vector2 position)
        {
            // A perfect column is a balanced state the fluid would never leave; a small offset
            // that differs from particle to particle lets it spread.
            m_created++;
            var fx = (m_created * 0.6180339f) % 1f - 0.5f;
            var fy = (m_created * 0.7548777f) % 1f - 0.5f;
            var particle = new Particle();
            particle.position = position + new Vector2(fx, fy) * (2 * s_jitter);
            m_particles.Add(particle);
            return particle;
        }

        public void KillParticle(Particle particle)
        {
            m_particles.Remove(particle);
        }

        public void SetGravity(Vector2 gravity)
        {
            m_gravity = gravity;
        }

        public void Update()
        {
            var count = m_particles.Count;
            if (m_previous.Length < count)
            {
                m_previous = new Vector2[count * 2];
                m_pushed = new Vector2[count * 2];
                m_touching = new bool[count * 2];
            }

            var dt = s_timeStep / s_substeps;
            for (var step = 0; step < s_substeps; step++)
            {
                var dv = m_gravity * (s_gravityScale * dt);
                var keep = 1 - s_damping * dt;
                for (var i = 0; i < count; i++)
                {
                    var p = m_particles[i];
                    m_previous[i] = p.position;
                    m_pushed[i] = new Vector2(0, 0);
                    m_touching[i] = false;
                    if (IsFarOutside(p.position))
                    {
                        // Long gone from the field; Metaballs kills it soon.
                        continue;
                    }

                    var v = (p.velocity + dv) * keep;
                    var speedSq = v.LengthSquared();
                    if (speedSq > s_maxSpeed * s_maxSpeed)
                    {
                        v = v * (s_maxSpeed / (float) Math.Sqrt(speedSq));
                    }

                    p.position = p.position + v * dt;
                }

                for (var iteration = 0; iteration < s_iterations; iteration++)
                {
                    SeparateParticles(count);
                    CollideWithFixtures(count);
                }

                // The velocity is what the constraints let the particle travel, so motion into
                // a surface is lost and motion along it is kept, less a little friction. Being
                // pushed apart by neighbours only moves a particle: it gains no speed from it, so
                // a packed fluid spreads without bursting.
                var slide = 1 - s_friction * dt;
                for (var i = 0; i < count; i++)
                {
                    var p = m_particles[i];
                    p.velocity = (p.position - m_previous[i] - m_pushed[i]) * (1 / dt);
                    if (m_touching[i])
                    {
                        p.velocity = p.velocity * slide;
                    }
                }

                Smooth(count, dt);
            }
        }

        private bool IsFarOutside(Vector2 position)
        {
            return position.X < -m_width || position.X > 2 * m_width ||
                   position.Y < -m_height || position.Y > 2 * m_height;
        }

        /// <summary>
        /// Pushes every pair closer than the interaction distance apart along the line between
        /// them, each by half of the correction.
        /// </summary>
        private void SeparateParticles(int count)
        {
            const float reachSq = s_interaction * s_interaction;
            for (var i = 0; i < count; i++)
            {
                var a = m_particles[i];
                for (var j = i + 1; j < count; j++)
                {
                    var b = m_particles[j];
                    var d = b.position - a.position;
                    var distSq = d.LengthSquared();
                    if (distSq >= reachSq)
                    {
                        continue;
                    }

                    Vector2 dir;
                    float dist;
                    if (distSq > 1e-10f)
                    {
                        dist = (float) Math.Sqrt(distSq);
                        dir = d * (1 / dist);
                    }
                    else
                    {
                        // Coincident: split them along a direction that differs per pair.
                        dist = 0;
                        var angle = (i * 7 + j * 13) * 0.618f;
                        dir = new Vector2((float) Math.Cos(angle), (float) Math.Sin(angle));
                    }

                    var shift = dir * Math.Min((s_interaction - dist) * s_stiffness * 0.5f, s_maxShift);
                    a.position = a.position - shift;
                    b.position = b.position + shift;
                    m_pushed[i] = m_pushed[i] - shift;
                    m_pushed[j] = m_pushed[j] + shift;
                }
            }
        }

        /// <summary>
        /// Moves every particle inside a fixture to the nearest point of its surface.
        /// </summary>
        private void CollideWithFixtures(int count)
        {
            foreach (var body in m_world.Bodies)
            {
                foreach (var fixture in body.FixtureList)
                {
                    for (var i = 0; i < count; i++)
                    {
                        var p = m_particles[i];
                        Vector2 outside;
                        if (fixture.PushOut(body.ToLocal(p.position), s_skin, out outside))
                        {
                            p.position = body.ToWorld(outside);
                            m_touching[i] = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the velocities of neighbouring particles towards each other, which takes the
        /// jitter out of a resting puddle.
        /// </summary>
        private void Smooth(int count, float dt)
        {
            const float reachSq = s_interaction * s_interaction * 1.21f;
            var share = Math.Min(s_viscosity * dt, 0.25f);
            for (var i = 0; i < count; i++)
            {
                var a = m_particles[i];
                for (var j = i + 1; j < count; j++)
                {
                    var b = m_particles[j];
                    if ((b.position - a.position).LengthSquared() >= reachSq)
                    {
                        continue;
                    }

                    var exchange = (b.velocity - a.velocity) * (share * 0.5f);
                    a.velocity = a.velocity + exchange;
                    b.velocity = b.velocity - exchange;
                }
            }
        }
    }
}
