/*
 * Runs a fluid puzzle in which particles from a Farseer world and a fluid system are drawn as
 * metaballs. The drawing goes into a 256×256 four-byte-per-pixel buffer that is uploaded every
 * frame as the "metaballs" dynamic sprite. The constructor fits the window to its parent and sizes
 * the used part of the field to the background's aspect ratio. It then loads the level XML: spawn
 * points become particles, other items become static bodies with sprites, and rotate or move
 * markers turn the body under them into kinematic moving blocks. Each Update steps both
 * simulations and copies particle positions back into the metaballs. It then applies traps, exits
 * and edge escapes, accumulates per-pixel intensity and owner, resolves color conflicts between
 * touching balls of different colors, and converts the buffer to colors. Gravity comes from the
 * tilt sensor when the player has one and from touch otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using Fluids.Content;
using ElmeTro.OpenGL;
using ElmeTro.UI;
using ElmeTro.Utility;

namespace Fluids.BusinessLogic.MiniGames
{
    /// <summary>
    /// The window's own sprite is the level background. Its Scale and Position are derived from the
    /// parent in the constructor, and Touch and Draw both rely on them.
    /// </summary>
    public class Metaballs : Window
    {
        /// <summary>
        /// Orders metaballs by their distance from the field origin. A leader is treated as 10
        /// units closer than it is, so it sorts ahead of plain balls at a similar distance.
        /// </summary>
        private class MetaballsComparer : IComparer<Metaball>
        {
            public int Compare(Metaball one, Metaball another)
            {
                // The same instance compares as equal before any distance is computed.
                if (one == another)
                {
                    return 0;
                }

                // Example: a ball at (30, 40) scores 50. If it is a leader it scores 40 and sorts
                // before a plain ball at (36, 27), which scores 45.
                var oneVal = one.Position.Distance(Vector2.Zero);
                var anotherVal = another.Position.Distance(Vector2.Zero);

                if (one.IsLeader)
                {
                    oneVal -= 10f;
                }
                if (another.IsLeader)
                {
                    anotherVal -= 10f;
                }

                return Comparer<float>.Default.Compare(oneVal, anotherVal);
            }
        }

        /// <summary>
        /// Game and render state for one fluid particle. It moves from active, to disappearing once
        /// Disappear is called, to invisible once CheckFaded sees that the fade time has passed.
        /// Tag holds the fluid-system particle that drives Position.
        /// </summary>
        private class Metaball
        {
            private readonly float _radius;

            private Vector2 _position;
            private object _tag;
            private MetaballColor _color;
            /// <summary>
            /// -1 means Disappear has never been called. Alpha, Active and CheckFaded all test for
            /// this value.
            /// </summary>
            private long _disappearStart = -1;
            private bool _visible = true;
            /// <summary>
            /// Fixed at creation from the list count. Update stores it plus one as the pixel owner
            /// byte, and looks it up again from that byte.
            /// </summary>
            private readonly int _index;
            private bool _isLeader;

            public Metaball(Vector2 position, float radius, MetaballColor color, int index)
            {
                _position = position;
                _radius = radius;
                _color = color;
                _index = index;
            }

            public bool IsLeader
            {
                get { return _isLeader; }
                set { _isLeader = value; }
            }

            /// <summary>
            /// Fades linearly over s_disappearTime from the moment Disappear was called. Example:
            /// Disappear at time 1000, read at 1050, gives (1000+200-1050)/200 = 0.75. It reads 1
            /// while the ball is active and 0 once CheckFaded has hidden it.
            /// </summary>
            public float Alpha
            {
                get
                {
                    if (_disappearStart == -1)
                    {
                        return 1;
                    }
                    if (!_visible)
                    {
                        return 0;
                    }
                    // The long difference is cast to float before the division, so the result is
                    // fractional instead of truncated to 0 or 1.
                    var result = (float) (_disappearStart + s_disappearTime - GameTime.Now)/s_disappearTime;
                    if (result < 0)
                    {
                        result = 0;
                    }

                    return result;
                }
            }

            public bool Visible
            {
                get { return _visible; }
            }

            /// <summary>
            /// True until Disappear is called. Exits, traps, edge checks and conflict detection
            /// only act on active balls.
            /// </summary>
            public bool Active
            {
                get { return _disappearStart == -1; }
            }

            public float Radius
            {
                get { return _radius; }
            }

            public int Index
            {
                get { return _index; }
            }

            public Vector2 Position
            {
                get { return _position; }
                set { _position = value; }
            }

            public MetaballColor Color
            {
                get { return _color; }
                set { _color = value; }
            }

            public object Tag
            {
                get { return _tag; }
                set { _tag = value; }
            }

            /// <summary>
            /// Starts the fade and returns the vector from the ball to exitPoint. Update scales
            /// that vector to steer the particle into an exit. Passing the ball's own position, as
            /// the edge case does, returns a zero vector.
            /// </summary>
            public Vector2 Disappear(Vector2 exitPoint)
            {
                _disappearStart = GameTime.Now;

                return exitPoint - _position;
            }

            /// <summary>
            /// Returns true only once the fade window has fully passed, and hides the ball at that
            /// point. Later calls would keep returning true, but Update skips invisible balls
            /// before reaching this call, so the particle is killed once.
            /// </summary>
            public bool CheckFaded()
            {
                if (_disappearStart == -1)
                {
                    return false;
                }
                // Strict comparison: at exactly start plus s_disappearTime the ball is still
                // counted as fading.
                if (_disappearStart + s_disappearTime < GameTime.Now)
                {
                    _visible = false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Trap sprite paired with its position in field units and the color it applies. Update
        /// removes a one-time trap from m_traps after its first hit.
        /// </summary>
        private class TrapObject : WindowObject
        {
            private readonly MetaballColor _trapColor;
            private Vector2 _trapPosition;
            /// <summary>
            /// True for TemplateType.Trap and false for InactiveTrap, as set in CreateObject.
            /// </summary>
            private readonly bool _oneTime;

            public TrapObject(WindowObject parent, SpriteBase sprite, Vector2 position, MetaballColor color, bool oneTime)
                : base(parent, sprite)
            {
                _trapColor = color;
                _trapPosition = position;
                _oneTime = oneTime;
            }

            public MetaballColor TrapColor
            {
                get { return _trapColor; }
            }

            public bool OneTime
            {
                get { return _oneTime; }
            }

            /// <summary>
            /// Position is in field units, the same space as Metaball.Position. CreateObject
            /// divides the level position by m_fieldScale before storing it here.
            /// </summary>
            public bool Contains(Vector2 position)
            {
                return position.DistanceAvr(_trapPosition) < 10;
            }
        }

        /// <summary>
        /// Exit sprite with its field-space position and accepted color. RecordExit decides whether
        /// a ball touching it is counted.
        /// </summary>
        private class ExitObject : WindowObject
        {
            private readonly MetaballColor _exitColor;
            private Vector2 _exitPosition;

            public ExitObject(WindowObject parent, SpriteBase sprite, Vector2 position, MetaballColor color)
                : base(parent, sprite)
            {
                _exitColor = color;
                _exitPosition = position;
            }

            public MetaballColor ExitColor
            {
                get { return _exitColor; }
            }

            public Vector2 ExitPosition
            {
                get { return _exitPosition; }
            }

            /// <summary>
            /// Uses the same DistanceAvr test against 10 field units as TrapObject.Contains.
            /// </summary>
            public bool Contains(Vector2 position)
            {
                return position.DistanceAvr(_exitPosition) < 10;
            }
        }

        /// <summary>
        /// One Item parsed from the level XML, in level units before any scaling. Body is set by
        /// CreateObject so that marker binding can find which item owns the body under a marker.
        /// </summary>
        private class ObjectProxy
        {
            public readonly string Name;
            public readonly Vector2 Position;
            public readonly float Rotation;
            public readonly ObjectTemplate Template;

            private Body _body;

            public ObjectProxy(string name, float x, float y, float rotation, ObjectTemplate template)
            {
                Name = name;
                Position = new Vector2(x, y);
                Rotation = rotation;
                Template = template;
            }

            public Body Body
            {
                get { return _body; }
                set { _body = value; }
            }
        }

        /// <summary>
        /// A kinematic body animated in Update. Start and StartRotation are its transform when it
        /// was bound. Rotation is the marker's angle in degrees, which the Move type uses as its
        /// direction.
        /// </summary>
        private class MovingObject
        {
            public readonly Body Body;
            public readonly Microsoft.Xna.Framework.Vector2 Start;
            public readonly float StartRotation;
            public readonly float Rotation;
            public readonly MovementType Type;

            public MovingObject(
                Body body,
                Microsoft.Xna.Framework.Vector2 start,
                float startRotation,
                float rotation,
                MovementType type)
            {
                Body = body;
                Start = start;
                StartRotation = startRotation;
                Rotation = rotation;
                Type = type;
            }

            public enum MovementType
            {
                None,
                RotateCw,
                RotateCcw,
                Move
            }
        }

        private class MetaballSpec : WindowObject
        {
            /// <summary>
            /// Update reads only this ball's position and Active flag to follow it.
            /// </summary>
            private readonly Metaball m_metaball;
            private readonly float m_scale;

            private bool m_active;

            /// <summary>
            /// Starts fully transparent and inactive, so nothing shows until Active is set to true.
            /// </summary>
            public MetaballSpec(WindowObject parent, SpriteBase sprite, Metaball metaball, float scale)
                : base(parent, sprite)
            {
                // The pivot is set on the sprite argument before the base constructor's Sprite is
                // read on the next line.
                sprite.PivotShift = new Vector2(0.75f, 0.75f);
                Sprite.Alpha = 0;
                m_active = false;
                m_metaball = metaball;
                m_scale = scale;
            }

            public bool Active
            {
                set
                {
                    // Setting the current value again returns early, so a running 300-unit fade is
                    // not restarted.
                    if (m_active == value)
                    {
                        return;
                    }

                    if (value)
                    {
                        Sprite.FadeIn(300);
                    }
                    else
                    {
                        Sprite.Fade(300);
                    }

                    m_active = value;
                }
                get
                {
                    return m_active;
                }
            }

            /// <summary>
            /// Follows the metaball while it is active, scaling its field position by m_scale. Once
            /// the ball has started to disappear, the object returns false without calling
            /// base.Update.
            /// </summary>
            public override bool Update()
            {
                if (!m_metaball.Active)
                {
                    return false;
                }

                Position = m_metaball.Position*m_scale;

                return base.Update();
            }
        }

        /// <summary>
        /// The buffer is always 256×256 with a row stride of s_fieldWidth. Only the top-left m_maxX
        /// by m_maxY area is drawn into.
        /// </summary>
        private static readonly int s_fieldWidth = 256;
        private static readonly int s_fieldHeight = 256;
        /// <summary>
        /// The radius in field cells of each ball's footprint in the intensity field. s_radiusSqrd
        /// is 25 and s_iradiusSqrd is 0.04.
        /// </summary>
        private static readonly int s_radius = 5;
        private static readonly int s_radiusSqrd = s_radius*s_radius;
        private static readonly float s_iradiusSqrd = 1f/s_radiusSqrd;
        private static readonly int s_hiRadius = 5;
        private static readonly int s_hiRadiusSqrd = s_hiRadius*s_hiRadius;
        private static readonly float s_ihiRadiusSqrd = 1f/s_hiRadiusSqrd;
        /// <summary>
        /// Fade length of a disappearing ball, in GameTime.Now units.
        /// </summary>
        private static readonly int s_disappearTime = 200;
        /// <summary>
        /// Amplitude of the back-and-forth motion of move blocks, in simulation units, added to the
        /// block's start position.
        /// </summary>
        private static readonly float s_movingBlocksShift = 1.25f;
        /// <summary>
        /// Angular rate of the sine that drives move blocks. 0.001 per GameTime unit gives a full
        /// cycle about every 6283 units.
        /// </summary>
        private static readonly float s_movingBlocksSpeed = 0.001f;
        /// <summary>
        /// Radians added per GameTime unit to rotating blocks, with the sign set by their
        /// direction.
        /// </summary>
        private static readonly float s_movingBlocksRotation = 0.001f;

        private static MetaballsComparer s_metaballComparer = new MetaballsComparer();
        
        /// <summary>
        /// Ordered by creation. A ball's index plus one is the owner byte written into the field,
        /// and conflict pairs refer to balls by index.
        /// </summary>
        private readonly List<Metaball> m_metaballs;
        /// <summary>
        /// Four bytes per cell. While Update accumulates, byte 3 is intensity, byte 2 is owner
        /// index plus one, and bytes 0 and 1 hold distance shading. The final pass overwrites bytes
        /// 0 to 3 with color and alpha for drawn cells.
        /// </summary>
        private readonly byte[] m_field;
        /// <summary>
        /// Sprite pixels per field cell. Dividing a level position by it gives a field position.
        /// </summary>
        private readonly float m_fieldScale;
        /// <summary>
        /// Used width and height of the field. They bound the drawing loops and the edge check, and
        /// they size the fluid system.
        /// </summary>
        private readonly int m_maxX;
        private readonly int m_maxY;
        private readonly List<TrapObject> m_traps;
        private readonly List<ExitObject> m_exits;
        /// <summary>
        /// Count of balls recorded per exit color, with Black for holes and edges. Filled by
        /// RecordExit.
        /// </summary>
        private readonly Dictionary<MetaballColor, int> m_result;
        private readonly Dictionary<MetaballColor, int> m_limits;
        private readonly List<MovingObject> m_movingObjects;
        /// <summary>
        /// Key packs the low bytes of the smaller and larger ball index. The value keeps the full
        /// pair. Cleared and rebuilt every Update.
        /// </summary>
        private readonly Dictionary<ushort, Pair<int, int>> m_conflicts;
        private readonly ContentManager m_contentManager;
        private readonly PlayerBase m_player;
        private readonly LevelTemplate m_level;

        private WindowObject m_backField;
        /// <summary>
        /// Read from the player's "system_sensor" data. When true, tilt drives gravity; otherwise
        /// Touch does.
        /// </summary>
        private bool m_haveSensor;
        /// <summary>
        /// Last applied tilt reading. It stays 0 without a sensor, which keeps Draw's canvas tilt
        /// at zero.
        /// </summary>
        private float m_lastSensorX;
        private float m_lastSensorY;

        private World m_world;
        private StasisGame.Systems.FluidSystem m_fluidSimulation;
        /// <summary>
        /// Factor from field units to simulation units. Positions are divided by it when they come
        /// back from a particle or body.
        /// </summary>
        private float m_simulationScale;

        private bool m_isRunning;
        /// <summary>
        /// Balls not yet sent through an exit or off the edge. Each Disappear call in Update
        /// decrements it once.
        /// </summary>
        private int m_metaballsActive;
        /// <summary>
        /// 0 until the first running Update that has moving blocks. The sine and rotation phases
        /// are measured from it.
        /// </summary>
        private long m_startTime;

        public Metaballs(
            WindowObject parent,
            GameController controller,
            PlayerBase player,
            Vector2 startPosition,
            ContentManager contentManager,
            LevelTemplate level)
            : base(
            controller,
            controller.CreateSprite(level.BackgroundId, startPosition))
        {
            m_contentManager = contentManager;
            m_player = player;
            m_level = level;
            // Fits the background to the parent's height, then centers it. Example: parent
            // 800×480, background 1024×512 gives Scale 0.9375, width 960, X = (800−960)/2 = −80
            // and Y = 0.
            Scale = parent.Sprite.Size.Y/Sprite.Size.Y;
            Position = new Vector2((int)(parent.Sprite.Size.X - Sprite.Size.X*Scale)/2, (int)(parent.Sprite.Size.Y - Sprite.Size.Y*Scale)/2);
            m_result = new Dictionary<MetaballColor, int>();
            m_limits = new Dictionary<MetaballColor, int>();
            m_conflicts = new Dictionary<ushort, Pair<int, int>>(50);
            // Picks field dimensions that keep the background's aspect ratio within 256 cells on
            // each side. Example: a 1024×512 background gives m_fieldScale 4, m_maxX 256 and
            // m_maxY round(512/4) = 128.
            if (Sprite.Size.X > Sprite.Size.Y)
            {
                m_fieldScale = Sprite.Size.X/s_fieldWidth;
                m_maxX = s_fieldWidth;
                m_maxY = (int) System.Math.Round(Sprite.Size.Y/m_fieldScale);
                if (m_maxY > s_fieldHeight)
                {
                    m_maxY = s_fieldHeight;
                    m_maxX = (int) System.Math.Round(s_fieldWidth*Sprite.Size.Y/Sprite.Size.X);
                    m_fieldScale = Sprite.Size.X/m_maxX;
                }
            }
            else
            {
                // Portrait case, scaled by height. Example: 480×800 gives m_fieldScale 800/256 =
                // 3.125 and m_maxX round(153.6) = 154.
                m_fieldScale = Sprite.Size.Y/s_fieldHeight;
                m_maxX = (int) System.Math.Round(Sprite.Size.X/m_fieldScale);
                m_maxY = s_fieldWidth;
                if (m_maxX > s_fieldWidth)
                {
                    m_maxX = s_fieldWidth;
                    m_maxY = (int) System.Math.Round(s_fieldHeight*Sprite.Size.X/Sprite.Size.Y);
                    m_fieldScale = Sprite.Size.Y/m_maxY;
                }
            }

            // The Data entry is cast to bool only when the key exists. A missing key means no
            // sensor.
            m_haveSensor = Player.Data.ContainsKey("system_sensor") && (bool) Player.Data["system_sensor"];

            // This is the sprite that UpdateDynamicSprite refreshes each frame under the same
            // "metaballs" name. Scaling it by m_fieldScale stretches each field cell over that
            // many background pixels.
            m_backField = new WindowObject(this, controller.CreateSprite("metaballs", new Vector2(-3, -4)));
            m_backField.Scale = m_fieldScale;

            // Zero gravity until a sensor reading or a touch sets it, so the fluid starts at rest.
            m_world = new World(new Microsoft.Xna.Framework.Vector2(0, 0));
            m_simulationScale = 0.1f;
            // The fluid system is sized in field cells, the same bounds the edge check uses.
            m_fluidSimulation = new StasisGame.Systems.FluidSystem(m_world, m_maxX, m_maxY);

            m_traps = new List<TrapObject>();
            m_exits = new List<ExitObject>();
            m_metaballs = new List<Metaball>();
            m_movingObjects = new List<MovingObject>();
            // Needs m_traps, m_exits, m_metaballs and m_movingObjects, and the scales above, to
            // exist already: spawning and object creation fill them.
            LoadLevel(level);

            // Allocated at full size whatever m_maxX and m_maxY are, because indexing always uses
            // the 256-cell row stride.
            m_field = new byte[s_fieldWidth*s_fieldHeight*4];

            // Added after every child that LoadLevel created.
            AddChild(m_backField);
        }

        public PlayerBase Player
        {
            get { return m_player; }
        }
        
        public Dictionary<MetaballColor, int> Result
        {
            get { return m_result; }
        }

        public Dictionary<MetaballColor, int> Limits
        {
            get { return m_limits; }
        }

        public string StageId
        {
            get { return m_level.StageId; }
        }

        public string LevelId
        {
            get { return m_level.ID; }
        }

        public LevelTemplate Level
        {
            get { return m_level; }
        }

        public bool IsRunning
        {
            get { return m_isRunning; }
        }

        public int ActiveFluids
        {
            get { return m_metaballsActive; }
        }

        /// <summary>
        /// Running gates only sensor gravity and moving blocks. Update still steps physics and
        /// redraws the fluid while stopped.
        /// </summary>
        public void Start()
        {
            m_isRunning = true;
        }

        public void Stop()
        {
            m_isRunning = false;
        }

        /// <summary>
        /// Reads the level asset and walks root → Layers → Layer → Items → Item, ignoring the layer
        /// named "Background". A Layer with no Name attribute defaults to "Background" and is also
        /// ignored. Items become proxies, which are then built in two passes: bodies and fluid
        /// first, then markers bound to the bodies under them.
        /// </summary>
        private void LoadLevel(LevelTemplate level)
        {
            string definition;

            using (TextReader reader = new StreamReader(TextureManager.GetAssetStream("assets/" + level.Definition)))
            {
                definition = reader.ReadToEnd();
            }

            var objectsList = new List<ObjectProxy>();
            var xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(definition);

            foreach (XmlNode node in xmlDocument.ChildNodes)
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == "Layers")
                    {
                        foreach (XmlNode layerNode in childNode.ChildNodes)
                        {
                            if ((layerNode.Name == "Layer") && (ContentManager.GetAttribute(layerNode, "Name", "Background") != "Background"))
                            {
                                foreach (XmlNode layerChildNode in layerNode.ChildNodes)
                                {
                                    if (layerChildNode.Name == "Items")
                                    {
                                        foreach (XmlNode itemNode in layerChildNode.ChildNodes)
                                        {
                                            if (itemNode.Name == "Item")
                                            {
                                                string assetName = null;
                                                float x = 0;
                                                float y = 0;
                                                float rotation = 0;
                                                foreach (XmlNode itemChildNode in itemNode.ChildNodes)
                                                {
                                                    if (itemChildNode.Name == "asset_name")
                                                    {
                                                        // Keeps only the part after the last backslash.
                                                        // Example: "Walls\Large\block" becomes "block",
                                                        // which is then used both as the template key and as
                                                        // the sprite name.
                                                        var names = itemChildNode.InnerText.Split('\\');
                                                        assetName = names[names.Length - 1];
                                                    }
                                                    else if (itemChildNode.Name == "Position")
                                                    {
                                                        foreach (XmlNode posNode in itemChildNode.ChildNodes)
                                                        {
                                                            if (posNode.Name == "X")
                                                            {
                                                                x = ContentManager.ParseFloat(posNode.InnerText, 0);
                                                            }
                                                            else if (posNode.Name == "Y")
                                                            {
                                                                y = ContentManager.ParseFloat(posNode.InnerText, 0);
                                                            }
                                                        }
                                                    }
                                                    else if (itemChildNode.Name == "Rotation")
                                                    {
                                                        rotation = ContentManager.ParseFloat(itemChildNode.InnerText, 0);
                                                    }
                                                }

                                                // Items without an asset_name are dropped. A name
                                                // with no template is still kept, and CreateObject
                                                // logs and skips it later.
                                                if (!string.IsNullOrEmpty(assetName))
                                                {
                                                    var template = m_contentManager.GetObject(assetName);
                                                    
                                                    objectsList.Add(new ObjectProxy(assetName, x, y, rotation, template));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // First pass: markers are skipped here because they bind to bodies that must already
            // exist. Spawn points create 20, 40 or 60 particles, and everything else is built as a
            // static body.
            for (var i = 0; i < objectsList.Count; i++)
            {
                switch (objectsList[i].Name)
                {
                    case "rotate_cw":
                    case "rotate_ccw":
                    case "move":
                        break;
                    case "spawn_point_20":
                        SpawnFluid(objectsList[i].Position, 20,
                                   m_simulationScale/m_fieldScale);
                        break;
                    case "spawn_point_40":
                        SpawnFluid(objectsList[i].Position, 40,
                                   m_simulationScale/m_fieldScale);
                        break;
                    case "spawn_point_60":
                        SpawnFluid(objectsList[i].Position, 60,
                                   m_simulationScale/m_fieldScale);
                        break;
                    default:
                        objectsList[i].Body = CreateObject(objectsList[i],
                                                           m_simulationScale/m_fieldScale);

                        break;
                }
            }

            // Second pass, markers only. The marker position is turned into simulation units, and
            // the body whose fixture lies under it becomes a moving block.
            for (var i = 0; i < objectsList.Count; i++)
            {
                // Level units to simulation units. Example: with m_fieldScale 4, (200, 100) times
                // 0.1/4 = 0.025 gives (5, 2.5).
                var position = objectsList[i].Position*(m_simulationScale/m_fieldScale);

                var adjustedPosition = new Microsoft.Xna.Framework.Vector2(position.X, position.Y);
                switch (objectsList[i].Name)
                {
                    case "rotate_cw":
                        break;
                    case "rotate_ccw":
                        break;
                    case "move":
                        break;
                    default:
                        continue;
                }

                // Finds whichever fixture covers the marker point. A marker over empty space is
                // logged and ignored.
                var fixture = m_world.TestPoint(adjustedPosition);
                if (fixture == null)
                {
                    Console.WriteLine("Invalid binding for object " + objectsList[i].Name + " to " +
                                      objectsList[i].Position);
                    continue;
                }

                var body = fixture.Body;

                ObjectProxy bodyProxy = null;
                // Matches the body back to the proxy that created it, so the object can be rebuilt
                // from the same template and position.
                for (var j = 0; j < objectsList.Count; j++)
                {
                    if (objectsList[j].Body == body)
                    {
                        bodyProxy = objectsList[j];
                        break;
                    }
                }

                // The static body and its sprite are rebuilt as kinematic. bodyProxy is null when
                // an earlier marker over the same object has already rebuilt it; that body is kept,
                // so each marker adds its own movement.
                if (bodyProxy != null)
                {
                    // The old sprite is removed along with the old body, so only the rebuilt
                    // kinematic body's sprite stays in the window.
                    var bodyObject = (WindowObject) body.UserData;
                    m_world.RemoveBody(body);
                    bodyObject.Remove();
                    body = CreateObject(bodyProxy,
                                        m_simulationScale/m_fieldScale,
                                        BodyType.Kinematic);
                }

                
                var type = MovingObject.MovementType.None;

                switch (objectsList[i].Name)
                {
                    case "rotate_cw":
                        type = MovingObject.MovementType.RotateCw;
                        break;
                    case "rotate_ccw":
                        type = MovingObject.MovementType.RotateCcw;
                        break;
                    case "move":
                        type = MovingObject.MovementType.Move;
                        break;
                }

                // The start transform is taken from the body as it is now. The marker's own
                // rotation, read as radians, is stored in degrees. Example: π/2 becomes 90, which
                // makes a move block slide along −X.
                m_movingObjects.Add(new MovingObject(
                                        body,
                                        body.Position,
                                        body.Rotation,
                                        objectsList[i].Rotation * MathHelper.Rad2Deg,
                                        type));
            }
        }

        /// <summary>
        /// Places count balls on a grid centered on position, 20 level units apart. The stride is
        /// floor(√count + 1): 5 for 20, 7 for 40 and 8 for 60. Each ball gets a fluid particle at
        /// its field position times m_simulationScale, and keeps that particle in Tag.
        /// </summary>
        private void SpawnFluid(Vector2 position, int count, float scaleCoef)
        {
            var stride = (int) (System.Math.Sqrt(count) + 1);

            for (var j = 0; j < count; j++)
            {
                var ball = new Metaball(
                    GetGridPoint(position.X, position.Y, 20, j, stride),
                    s_radius,
                    MetaballColor.Default,
                    m_metaballs.Count);
                m_metaballs.Add(ball);
                m_metaballsActive++;

                ball.Tag = m_fluidSimulation.CreateParticle(
                    new Microsoft.Xna.Framework.Vector2(ball.Position.X, ball.Position.Y) * m_simulationScale);
                
            }
        }

        /// <summary>
        /// Builds the sprite object and, for Simple templates only, a physics body, then returns
        /// that body. Traps, exits and other types return null. A missing template, missing sprite
        /// or unknown shape also returns null after logging.
        /// </summary>
        private Body CreateObject(ObjectProxy objectProxy, float scaleCoef, BodyType type = BodyType.Static)
        {
             var assetName = objectProxy.Name;
            var position = objectProxy.Position;
            var rotation = objectProxy.Rotation;
            var template = objectProxy.Template;

            if (template == null)
            {
                Controller.LogError("Asked to create invalid object " + assetName);
                return null;
            }

            var assetNameReal = assetName;
            // An inactive trap shows a separate "_inactive" sprite under the blinking trap sprite
            // built below.
            if (template.ObjectType == (int)TemplateType.InactiveTrap)
            {
                assetNameReal += "_inactive";
            }

            var sprite = Controller.CreateSprite(assetNameReal, position);
            if (sprite == null)
            {
                Controller.LogError("Asked to create invalid sprite " + assetNameReal);
                return null;
            }

            Body body = null;

            // The sprite rotation uses degrees; the body transform further down keeps the radian
            // value.
            var degrees = rotation*MathHelper.Rad2Deg;
            sprite.PivotShift = new Vector2(0.5f, 0.5f);

            WindowObject windowObject;
            switch (template.ObjectType)
            {
                // The static anchor shows the "_inactive" art rotated with the item. The trap
                // itself uses the plain asset sprite, blinks, and is not one-time.
                case (int) TemplateType.InactiveTrap:
                {
                    var anchor = new WindowObject(this, sprite);
                    anchor.Rotation = degrees;
                    AddChild(anchor);

                    var trapSprite = Controller.CreateSprite(assetName, position);
                    trapSprite.PivotShift = new Vector2(0.5f, 0.5f);
                    trapSprite.Blink(3000);
                    // Trap and exit positions are stored in field units so Contains can compare
                    // them with metaball positions directly.
                    windowObject = new TrapObject(this, trapSprite, position/m_fieldScale,
                        (MetaballColor) template.Health, false);
                    m_traps.Add((TrapObject) windowObject);
                }
                break;
                case (int) TemplateType.Trap:
                {
                    windowObject = new TrapObject(this, sprite, position/m_fieldScale,
                        (MetaballColor) template.Health, true);
                    m_traps.Add((TrapObject) windowObject);
                }
                break;
                case (int) TemplateType.Exit:
                {
                    windowObject = new ExitObject(this, sprite, position/m_fieldScale,
                        (MetaballColor) template.Health);
                    m_exits.Add((ExitObject) windowObject);
                }
                break;
                default:
                {
                    windowObject = new WindowObject(this, sprite);
                }
                break;
            }

            // Only Simple templates collide. Traps and exits act through the Contains checks in
            // Update.
            if (template.ObjectType == (int) TemplateType.Simple)
            {
                float density = 1;
                var width = template.Width*scaleCoef;
                var height = template.Height*scaleCoef;

                body = new Body(m_world);

                body.BodyType = type;
                body.LinearDamping = 0.15f;
                body.AngularDamping = 0.15f;
                body.Mass = 10f;

                switch (template.ShapeType)
                {
                    // Template shape points are stretched on the shorter axis, then centered and
                    // flipped in Y. Example: width 4, height 2 gives yScale 2, and point (1, 0.5)
                    // maps to ((1−0.5)·4, (−0.5·2+0.5)·2) = (2, −1).
                    case ((int) ShapeType.ComplexShape):
                    {
                        var polygons = new List<Vertices>();
                        var xScale = 1f;
                        var yScale = 1f;
                        if (width > height)
                        {
                            yScale = width/height;
                        }
                        else
                        {
                            xScale = height/width;
                        }
                        foreach (var shape in template.Shapes)
                        {
                            var vertices = new Vertices(shape.Length);
                            foreach (var point in shape)
                            {
                                vertices.Add(new Microsoft.Xna.Framework.Vector2((point.X*xScale - 0.5f)*width, (-point.Y*yScale + 0.5f)*height));
                            }
                            polygons.Add(vertices);
                        }

                        FixtureFactory.AttachCompoundPolygon(polygons, density, body);
                    }
                    break;
                    case ((int) ShapeType.RectangleShape):
                    {
                        // Centered on the body origin, matching the 0.5 pivot of the sprite.
                        FixtureFactory.AttachRectangle(width, height, density, new Microsoft.Xna.Framework.Vector2(0, 0), body);
                    }
                    break;
                    case ((int) ShapeType.CircleShape):
                    {
                        // A circle's diameter is taken from the template width.
                        FixtureFactory.AttachCircle(width/2, density, body);
                    }
                    break;
                    default:
                    {
                        Controller.LogError("Asked to create invalid shape type " + template.ShapeType);
                        return null;
                    }
                }

                // Level units times scaleCoef gives simulation units, the same conversion as the
                // marker lookup, so TestPoint can hit this body.
                var bodyPosition = new Microsoft.Xna.Framework.Vector2(position.X*scaleCoef, position.Y*scaleCoef);
                body.SetTransformIgnoreContacts(ref bodyPosition, rotation);

                // Marker binding and the moving-block update both cast UserData back to
                // WindowObject to remove or move the sprite.
                body.UserData = windowObject;
            }

            windowObject.Rotation = degrees;
            AddChild(windowObject);

            return body;
        }

        /// <summary>
        /// Centers the columns around x and grows rows downward, then converts to field units.
        /// Example: (100, 50), spacing 20, stride 5, i = 7 gives column 7%5−2 = 0 and row 1, so
        /// (100, 70), which is (25, 17.5) at m_fieldScale 4.
        /// </summary>
        private Vector2 GetGridPoint(float x, float y, int spacing, int i, int stride)
        {
            return new Vector2(x + (i%stride - stride/2)*spacing,
                               y + i/stride*spacing)/
                   m_fieldScale;
        }

        /// <summary>
        /// Frame order: gravity and moving blocks (while running), physics and fluid step, per-ball
        /// game rules and field accumulation, conflict resolution, color pass, then upload. The
        /// accumulation must finish before conflicts are resolved, because the conflicts are
        /// collected from overlapping owners in the field.
        /// </summary>
        public override bool Update()
        {
            var result = base.Update();

            if (m_isRunning)
            {
                if (m_haveSensor)
                {
                    // Gravity is pushed to both simulations only when the reading changes.
                    // Example: tilt (1, −2) gives field gravity (−6, 12), which becomes (−0.6,
                    // 1.2) in simulation units.
                    if ((m_lastSensorX != Controller.SensorX) ||
                        (m_lastSensorY != Controller.SensorY))
                    {
                        m_lastSensorX = Controller.SensorX;
                        m_lastSensorY = Controller.SensorY;

                        var gravity = new Vector2(-m_lastSensorX, -m_lastSensorY);
                        gravity *= 6;

                        m_world.Gravity = new Microsoft.Xna.Framework.Vector2(gravity.X*m_simulationScale, gravity.Y*m_simulationScale);
                        m_fluidSimulation.SetGravity(new Microsoft.Xna.Framework.Vector2(gravity.X*m_simulationScale, gravity.Y*m_simulationScale));
                    }
                }

                if (m_movingObjects.Count > 0)
                {
                    if (m_startTime == 0)
                    {
                        m_startTime = GameTime.Now;
                    }

                    // Both shifts use the same sine, so a move block travels along one line. The
                    // marker angle in the Move case sets the direction of that line.
                    var shiftX = s_movingBlocksShift*
                                 (float) System.Math.Sin((GameTime.Now - m_startTime)*s_movingBlocksSpeed);
                    var shiftY = s_movingBlocksShift*
                                 (float) System.Math.Sin((GameTime.Now - m_startTime)*s_movingBlocksSpeed);
                    var rotation = (GameTime.Now - m_startTime)*s_movingBlocksRotation;

                    foreach (var movingObject in m_movingObjects)
                    {
                        switch (movingObject.Type)
                        {
                            // Offset is shift·(−sin θ, cos θ) from the start. θ = 0 moves along Y
                            // by up to 1.25 simulation units; θ = 90 moves along −X.
                            case MovingObject.MovementType.Move:
                            {
                                movingObject.Body.Position = new Microsoft.Xna.Framework.Vector2(movingObject.Start.X - shiftX * (float)System.Math.Sin(movingObject.Rotation * MathHelper.Deg2Rad),
                                                               movingObject.Start.Y + shiftY*(float)System.Math.Cos(movingObject.Rotation*MathHelper.Deg2Rad));
                            }
                                break;
                            case MovingObject.MovementType.RotateCw:
                            {
                                movingObject.Body.Rotation = movingObject.StartRotation + rotation;
                            }
                                break;
                            case MovingObject.MovementType.RotateCcw:
                            {
                                movingObject.Body.Rotation = movingObject.StartRotation - rotation;
                            }
                                break;
                        }

                        // Back from simulation units to level units, the inverse of the factor
                        // used when the body was created.
                        var x = movingObject.Body.Position.X/(m_simulationScale/m_fieldScale);
                                                var y = movingObject.Body.Position.Y/(m_simulationScale/m_fieldScale);
                        
                        ((WindowObject) movingObject.Body.UserData).Rotation = movingObject.Body.Rotation*MathHelper.Rad2Deg;
                        ((WindowObject) movingObject.Body.UserData).Position = new Vector2(x, y);
                    }
                }
            }

            // A fixed step of 0.03, taken every frame even when not running and independent of
            // elapsed time.
            m_world.Step(0.03f);
            m_fluidSimulation.Update();

            m_conflicts.Clear();

            var resetAll = false;
            // Every byte starts at zero, so the owner byte 0 reliably means "no ball" and
            // intensities sum only this frame's contributions.
            System.Array.Clear(m_field, 0, m_field.Length);
            for (var i = 0; i < m_metaballs.Count; ++i)
            {
                // Invisible balls have already had their particle killed, so their Tag must not be
                // read.
                if (!m_metaballs[i].Visible)
                {
                    continue;
                }

                var particle = (StasisGame.Systems.Particle) m_metaballs[i].Tag;

                // Particle position divided by m_simulationScale gives field units, the space that
                // traps, exits, edges and the field all use.
                m_metaballs[i].Position = new Vector2(particle.position.X / m_simulationScale, particle.position.Y / m_simulationScale);

                if (m_metaballs[i].Active)
                {
                    var lockApplied = false;
                    // Only the first trap containing the ball applies. A Default trap sets just
                    // Force. A trap of the ball's own or no color locks that color with Force. Any
                    // other color turns the ball Black.
                    foreach (var trap in m_traps)
                    {
                        if (!trap.Contains(m_metaballs[i].Position))
                        {
                            continue;
                        }

                        lockApplied = true;
                        // Any trap hit this frame makes the trap-only conflict pass below run
                        // first.
                        resetAll = true;

                        if (trap.TrapColor == MetaballColor.Default)
                        {
                            m_metaballs[i].Color = MetaballColor.Force;
                        }
                        else if ((m_metaballs[i].Color == MetaballColor.Default) ||
                                 ((m_metaballs[i].Color & MetaballColor.Mask) == trap.TrapColor))
                        {
                            m_metaballs[i].Color = trap.TrapColor | MetaballColor.Force;
                        }
                        else
                        {
                            m_metaballs[i].Color = MetaballColor.Black;
                        }

                        if (trap.OneTime)
                        {
                            trap.Sprite.Fade(500);
                            // The break right after Remove ends the foreach, so the modified list
                            // is not enumerated any further.
                            m_traps.Remove(trap);
                        }

                        break;
                    }

                    // The ball leaves through the first exit that contains it and that RecordExit
                    // accepts. Its particle is given a velocity toward the exit center while it
                    // fades.
                    foreach (var exit in m_exits)
                    {
                        if (!exit.Contains(m_metaballs[i].Position) || !RecordExit(exit.ExitColor, m_metaballs[i], false))
                        {
                            continue;
                        }

                        // Disappear returns the field-space vector to the exit, and the
                        // multiplication turns it into simulation units for the particle velocity.
                        var diff = m_metaballs[i].Disappear(exit.ExitPosition) * m_simulationScale;

                        m_metaballsActive--;
                        var speed = diff.Normalize()/s_disappearTime;
                        particle.velocity = new Microsoft.Xna.Framework.Vector2(diff.X*speed, diff.Y*speed);
                        break;
                    }

                    // If metaball go out of the trap
                    // turn off locking color
                    if (lockApplied == false)
                    {
                        m_metaballs[i].Color = m_metaballs[i].Color & MetaballColor.Mask;
                    }
                }
                else if (m_metaballs[i].CheckFaded())
                {
                    m_fluidSimulation.KillParticle((StasisGame.Systems.Particle) m_metaballs[i].Tag);
                    m_metaballs[i].Tag = null;
                    continue;
                }

                if (m_metaballs[i].Active)
                {
                    // A ball outside [0, m_maxX) horizontally or [0, m_maxY] vertically counts as
                    // a Black edge exit. It fades where it is, because Disappear with its own
                    // position returns zero.
                    if ((m_metaballs[i].Position.X < 0) ||
                        (m_metaballs[i].Position.Y < 0) ||
                        (m_metaballs[i].Position.X >= m_maxX) ||
                        (m_metaballs[i].Position.Y > m_maxY))
                    {
                        ((GameController) Controller).RecordAchievement("edge", 1);
                        // The edge flag keeps RecordExit from also awarding the "hole"
                        // achievement.
                        RecordExit(MetaballColor.Black, m_metaballs[i], true);
                        m_metaballs[i].Disappear(m_metaballs[i].Position);
                        m_metaballsActive--;
                    }
                }

                // Bounding box of the ball's footprint, clamped to the used field, with exclusive
                // upper ends. Example: a ball at (10.3, 20.7) covers x 5..15 and y 15..25.
                var minX = (int) System.Math.Floor(m_metaballs[i].Position.X - s_radius);
                var minY = (int) System.Math.Floor(m_metaballs[i].Position.Y - s_radius);
                var maxX = (int) System.Math.Ceiling(m_metaballs[i].Position.X + s_radius);
                var maxY = (int) System.Math.Ceiling(m_metaballs[i].Position.Y + s_radius);

                if (minX < 0)
                {
                    minX = 0;
                }
                if (minY < 0)
                {
                    minY = 0;
                }
                if (maxX > m_maxX)
                {
                    maxX = m_maxX;
                }
                if (maxY > m_maxY)
                {
                    maxY = m_maxY;
                }

                for (var y = minY; y < maxY; y++)
                {
                    for (var x = minX; x < maxX; x++)
                    {
                        // Squared distance from the cell to the ball center. Only cells strictly
                        // inside the radius receive anything.
                        var square = (x - m_metaballs[i].Position.X)*(x - m_metaballs[i].Position.X) +
                                     (y - m_metaballs[i].Position.Y)*(y - m_metaballs[i].Position.Y);
                        if (square < s_radiusSqrd)
                        {
                            // Row stride is always s_fieldWidth (256), not m_maxX, to match the
                            // buffer layout.
                            var index = (x + y*s_fieldWidth)*4;
                            var z = m_field[index + 3];
                            // Offsets from the box's top-left corner, which drive the shading
                            // bytes.
                            var fdx = (x - minX);
                            var fdy = (y - minY);

                            {
                                // Falloff is (1 − d/r)², where d/r comes from √(d²·0.04). The new
                                // value is the root-sum-square of the existing intensity and
                                // falloff·65535. Example: d = 2.5 gives 0.25 and a value of about
                                // 127. A second such ball on the same cell gives √(127² + 16384) ≈
                                // 180.
                                square = 1 - (float) System.Math.Sqrt(square*s_iradiusSqrd);
                                square *= square;
                                var value = (int) System.Math.Sqrt(z*z + square*0xffff);

                                // Example: an offset of (3, 4) gives 5·8 = 40.
                                var cornerDistance = (int)(System.Math.Sqrt(fdx * fdx + fdy * fdy)*8);
                                
                                m_field[index + 3] = (byte) MathHelper.NormalizeInt(value, 0, 255);

                                // Reads byte 0 before it is updated this pass and uses the
                                // uncapped distance. The cap to 64 below affects byte 0 only.
                                m_field[index + 1] = (byte) MathHelper.NormalizeInt((m_field[index + 0] + cornerDistance) / 2, 0, 255);
                                
                                if (cornerDistance > 64)
                                {
                                    cornerDistance = 64;
                                }
                                m_field[index + 0] = (byte) MathHelper.NormalizeInt(System.Math.Max(m_field[index + 0], cornerDistance), 0, 255);

                                // The first ball to touch a cell claims it as owner, with its
                                // index plus one. A later ball of a different active color on an
                                // active owner's cell is recorded as a conflict pair.
                                if (m_field[index + 2] == 0)
                                {
                                    m_field[index + 2] = (byte) (i + 1);
                                }
                                else if (m_field[index + 2] != (i + 1))
                                {
                                    if (m_metaballs[i].Active == false)
                                    {
                                        // This continue, and the one below, only skip conflict
                                        // bookkeeping: the intensity and shading of this cell have
                                        // already been written.
                                        continue;
                                    }

                                    var owner = m_field[index + 2] - 1;
                                    if ((m_metaballs[owner].Active == false) ||
                                        (m_metaballs[i].Color == m_metaballs[owner].Color)
                                        )
                                    {
                                        continue;
                                    }

                                    // The pair is stored smaller index first, so (3, 12) and (12,
                                    // 3) share the key 0x030C and are recorded once per frame.
                                    var first = i;
                                    var second = owner;
                                    if (first > second)
                                    {
                                        var tmp = first;
                                        first = second;
                                        second = tmp;
                                    }
                                    var hash = (ushort) (((first & 0xFF) << 8) | (second & 0xFF));
                                    
                                    if (!m_conflicts.ContainsKey(hash))
                                    {
                                        m_conflicts[hash] = new Pair<int, int>(first, second);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            var conflicted = false;

            // Trap-only pass: only Default adoption and Force propagation apply, before the
            // general pass can blacken any pair.
            if (resetAll)
            {
                foreach (var conf in m_conflicts.Values)
                {
                    if (ChangeColor(m_metaballs[conf.First], m_metaballs[conf.Second], true))
                    {
                        conflicted = true;
                    }
                }
            }

            // General pass over the same pairs, including the Black rules. Any change plays the
            // "fluid" sound once for the frame.
            foreach (var conf in m_conflicts.Values)
            {
                if (ChangeColor(m_metaballs[conf.First], m_metaballs[conf.Second], false))
                {
                    conflicted = true;
                }
            }

            if (conflicted)
            {
                GameSound.PlaySound("fluid", 1.0f);
            }


            // Turns accumulated cells into color and alpha. Cells with no owner, an invisible
            // owner or intensity 40 or less are skipped.
            for (var i = 0; i < m_field.Length; i += 4)
            {
                var owner = m_field[i + 2];
                if (owner == 0)
                {
                    continue;
                }

                var ball = m_metaballs[owner - 1];
                if (!ball.Visible)
                {
                    continue;
                }

                var z = m_field[i + 3];
                if (z <= 40)
                {
                    continue;
                }
                // Alpha curve (z+100)³ >> 16, capped at 205. Example: z = 41 gives 42, z = 100
                // gives 122, and z = 255 reaches 682, which is capped to 205.
                var x = z + 100;
                x = ((x * x * x) >> 16);
                if (x > 205)
                {
                    x = 205;
                }
                // Shading terms are the distance bytes times 8, each capped at 1024.
                var dx0 = (m_field[i + 0] << 3);
                if (dx0 > 1024)
                {
                    dx0 = 1024;
                }
                var dx1 = (m_field[i + 1] << 3);
                if (dx1 > 1024)
                {
                    dx1 = 1024;
                }

                // The Mask keeps the base color, so Force bits do not change how a ball looks.
                // Default and any unlisted value use the last branch. Example: Red with x = 205
                // and no shading gives a first byte of 137·205 >> 8 = 109.
                switch (ball.Color & MetaballColor.Mask)
                {
                    case MetaballColor.Black:
                    {
                        m_field[i + 0] = (byte) (((20 * x) + (5 * dx0) + (5 * dx1)) >> 8);
                        m_field[i + 1] = (byte) (((20 * x) + (5 * dx0) + (5 * dx1)) >> 8);
                        m_field[i + 2] = (byte) (((20 * x) + (5 * dx0) + (5 * dx1)) >> 8);
                    }
                        break;
                    case MetaballColor.Green:
                    {
                        m_field[i + 0] = (byte) (((25 * x) + (20 * dx0) + (5 * dx1)) >> 8);
                        m_field[i + 1] = (byte) (((100 * x) + (30 * dx0) + (10 * dx1)) >> 8);
                        m_field[i + 2] = (byte) (((50 * x) + (20 * dx0) + (5 * dx1)) >> 8);
                    }
                        break;
                    case MetaballColor.Red:
                    {
                        m_field[i + 0] = (byte) (((137 * x) + (30 * dx0) + (10 * dx1)) >> 8);
                        m_field[i + 1] = (byte) (((7 * x) + (10 * dx0) + (5 * dx1)) >> 8);
                        m_field[i + 2] = (byte) (((6 * x) + (10 * dx0) + (5 * dx1)) >> 8);
                    }
                        break;
                    case MetaballColor.Yellow:
                    {
                        m_field[i + 0] = (byte) (((120 * x) + (30 * dx0) + (10 * dx1)) >> 8);
                        m_field[i + 1] = (byte) (((140 * x) + (30 * dx0) + (5 * dx1)) >> 8);
                        m_field[i + 2] = (byte) (((6 * x) + (10 * dx0) + (5 * dx1)) >> 8);
                    }
                        break;
                    case MetaballColor.Blue:
                    {
                        m_field[i + 0] = (byte) (((6 * x) + (10 * dx0) + (5 * dx1)) >> 8);
                        m_field[i + 1] = (byte) (((40 * x) + (20 * dx0) + (5 * dx1)) >> 8);
                        m_field[i + 2] = (byte) (((137 * x) + (30 * dx0) + (10 * dx1)) >> 8);
                    }
                        break;
                    case MetaballColor.Violet:
                    {
                        m_field[i + 0] = (byte) (((46 * x) + (10 * dx0) + (10 * dx1)) >> 8);
                        m_field[i + 1] = (byte) (((6 * x) + (10 * dx0) + (5 * dx1)) >> 8);
                        m_field[i + 2] = (byte) (((130 * x) + (10 * dx0) + (5 * dx1)) >> 8);
                    }
                        break;
                    default:
                    {
                        m_field[i + 0] = (byte) (((25 * x) + (30 * dx0) + (5 * dx1)) >> 8);
                        m_field[i + 1] = (byte) (((100 * x) + (30 * dx0) + (10 * dx1)) >> 8);
                        m_field[i + 2] = (byte) (((150 * x) + (30 * dx0) + (5 * dx1)) >> 8);
                    }
                        break;
                }

                // The capped curve value becomes the cell's alpha byte.
                m_field[i + 3] = (byte) x;
            }
            
            ((GameController) Controller).UpdateDynamicSprite("metaballs", m_field);

            return result;
        }

        /// <summary>
        /// Merges the colors of two touching balls and returns whether a visible color changed.
        /// Rules apply in order: equal colors do nothing, Default adopts the other's color, and a
        /// Force side overwrites the other. With trapOnly the method stops there. Otherwise Black
        /// spreads, and two different plain colors both turn Black. Example: Red|Force with plain
        /// Red copies Red|Force over and returns false, since the base colors match.
        /// </summary>
        private bool ChangeColor(Metaball one, Metaball another, bool trapOnly)
        {
            if (one.Color == another.Color)
            {
                return false;
            }

            if (one.Color == MetaballColor.Default)
            {
                one.Color = another.Color;
                return true;
            }

            if (another.Color == MetaballColor.Default)
            {
                another.Color = one.Color;
                return true;
            }

            // Force spreads through touching balls. The next Update strips it from any ball no
            // longer in a trap.
            if ((one.Color & MetaballColor.Force) != 0)
            {
                var result = (one.Color & MetaballColor.Mask) != (another.Color & MetaballColor.Mask);
                another.Color = one.Color;
                return result;
            }

            if ((another.Color & MetaballColor.Force) != 0)
            {
                var result = (one.Color & MetaballColor.Mask) != (another.Color & MetaballColor.Mask);
                one.Color = another.Color;
                return result;
            }

            if (trapOnly)
            {
                return false;
            }

            if (one.Color == MetaballColor.Black)
            {
                another.Color = MetaballColor.Black;
                return true;
            }

            if (another.Color == MetaballColor.Black)
            {
                one.Color = MetaballColor.Black;
                return true;
            }

            one.Color = MetaballColor.Black;
            another.Color = MetaballColor.Black;
            return true;
        }

        /// <summary>
        /// Tilts the canvas around the background's center by the last sensor reading divided by
        /// 500 while this window and its children draw. The call with zero arguments afterwards
        /// clears the tilt.
        /// </summary>
        public override bool Draw(object canvas)
        {
            GLSprite.RotateCanvas(
                Sprite.ActualSize.X/2 + Sprite.Position.X,
                Sprite.ActualSize.Y/2 + Sprite.Position.Y,
                m_lastSensorX/500,
                m_lastSensorY/500);
            var result = base.Draw(canvas);
            GLSprite.RotateCanvas(0, 0, 0, 0);
            
            return result;
        }

        /// <summary>
        /// A Black exit (a hole or the edge) accepts any ball. A colored exit needs an exact color
        /// match, so a ball still carrying Force bits matches none. An accepted ball increments
        /// m_result for that exit color and plays the "fluid" sound.
        /// </summary>
        private bool RecordExit(MetaballColor exitColor, Metaball metaball, bool edge)
        {
            var accepted = (exitColor == MetaballColor.Black) || (exitColor == metaball.Color);

            if (!accepted)
            {
                return false;
            }

            if (!edge && (exitColor == MetaballColor.Black))
            {
                ((GameController) Controller).RecordAchievement("hole", 1);
            }

            int limit;
            m_limits.TryGetValue(exitColor, out limit);

            int value;
            // The first ball recorded for a color starts the count at 1.
            if (!m_result.TryGetValue(exitColor, out value))
            {
                value = 0;
            }
            m_result[exitColor] = value + 1;

            GameSound.PlaySound("fluid", 1.0f);

            return true;
        }

        /// <summary>
        /// Without a sensor, releasing a touch points gravity from the field center toward the
        /// touch, at half the distance. Example: a 256×128 field and a touch mapping to (200, 64)
        /// gives (72, 0), then (36, 0), then (3.6, 0) in simulation units.
        /// </summary>
        public override bool Touch(float x, float y, bool press, bool unpress, int pointer)
        {
            if (!m_haveSensor && unpress)
            {
                // Screen to field: remove the window offset, then undo the window's scale and the
                // field scale.
                var fx = (x - Position.X)/ActualScale/m_fieldScale;
                var fy = (y - Position.Y)/ActualScale/m_fieldScale;

                var gravity = new Vector2(fx, fy) - new Vector2(m_maxX*0.5f, m_maxY*0.5f);
                gravity /= 2;

                m_world.Gravity = new Microsoft.Xna.Framework.Vector2(gravity.X*m_simulationScale, gravity.Y*m_simulationScale);
                m_fluidSimulation.SetGravity(new Microsoft.Xna.Framework.Vector2(gravity.X*m_simulationScale, gravity.Y*m_simulationScale));

                return true;
            }
            return false;
        }
    }
}
