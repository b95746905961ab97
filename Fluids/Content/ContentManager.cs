/*
 * Turns an XML content document into lookup tables of object, effect, scene, tutorial, stage and
 * purchase templates, and registers sprites and their animations with the game UI as it reads
 * them. ParseXml walks the children of the top-level "root" element and hands each known element
 * name to its Load method; unknown names are ignored. The tables are never cleared, so repeated
 * ParseXml calls accumulate content. Later lookups go through the Get methods, which log and
 * return null when the key is unknown. The static helpers read attributes with defaults, and other
 * content classes reuse them.
 */
using System;
using System.Collections.Generic;
using ElmeTro.Utility;
using ElmeTro.UI;
using System.Xml;
using System.Globalization;

namespace Fluids.Content
{
    public class ContentManager
    {
        /// <summary>
        /// UI sink used for logging, sprite registration and sprite data loading; it is the only
        /// outside collaborator.
        /// </summary>
        private readonly IGameUI                               m_gameUi;
        /// <summary>
        /// Keyed by template id; a later element with the same id replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, ObjectTemplate>    m_objectTemplates     = new Dictionary<string, ObjectTemplate>();
        private readonly Dictionary<string, EffectTemplate>    m_effectTemplates     = new Dictionary<string, EffectTemplate>();
        private readonly Dictionary<string, SceneTemplate>     m_sceneTemplates      = new Dictionary<string, SceneTemplate>();
        private readonly Dictionary<string, TutorialTemplate>  m_tutorialTemplates   = new Dictionary<string, TutorialTemplate>();
        /// <summary>
        /// Stages and purchases are kept as lists in document order, so duplicates are kept and
        /// order is meaningful.
        /// </summary>
        private readonly List<StageTemplate>                   m_stageTemplates      = new List<StageTemplate>();
        private readonly List<PurchaseTemplate>                m_purchaseTemplates   = new List<PurchaseTemplate>();

        private static readonly String                         SpriteNode            = "sprite";
        private static readonly String                         PurchaseNode          = "purchase";        
        private static readonly String                         AnimationNode         = "animation";
        private static readonly String                         EffectNode            = "effect";
        private static readonly String                         StageNode             = "stage";
        private static readonly String                         LevelNode             = "level";
        private static readonly String                         ObjectNode            = "object";
        private static readonly String                         PointNode             = "point";
        private static readonly String                         ShapeNode             = "shape";
        private static readonly String                         SceneNode             = "scene";
        private static readonly String                         TutorialNode          = "tutorial";

        /// <summary>
        /// Maps the "type" attribute of animation elements to animation constants; keys are
        /// case-sensitive, and any other text is rejected in LoadSprite.
        /// </summary>
        private static readonly Dictionary<String, int>        s_animationTypes      = new Dictionary<string, int>();

        /// <summary>
        /// The static table is filled by indexer assignment, so building a second ContentManager
        /// overwrites the same keys instead of throwing on duplicates.
        /// </summary>
        public ContentManager(IGameUI gameUi)
        {
            s_animationTypes["idle"]          = AnimationType.Idle;
            s_animationTypes["dead"]          = AnimationType.Dead;
            s_animationTypes["die"]           = AnimationType.Die;
            s_animationTypes["dead_fire"]     = AnimationType.DeadFire;
            s_animationTypes["die_fire"]      = AnimationType.DieFire;

            s_animationTypes["walk"]          = AnimationType.Walk;
            s_animationTypes["attack"]        = AnimationType.Attack;
            s_animationTypes["attacking"]     = AnimationType.Attacking;
            s_animationTypes["cast"]          = AnimationType.Cast;
            s_animationTypes["charge"]        = AnimationType.Charge;
            s_animationTypes["prepare"]       = AnimationType.Prepare;
            s_animationTypes["damage"]        = AnimationType.TakeDamage;
            s_animationTypes["spawn"]         = AnimationType.Spawn;
            s_animationTypes["despawn"]       = AnimationType.Despawn;
            s_animationTypes["lightning"]     = AnimationType.Lightning;
                                                          
            m_gameUi = gameUi;
        }

        /// <summary>
        /// Returns the live list, so callers see stages added by later ParseXml calls.
        /// </summary>
        public IList<StageTemplate> Stages
        {
            get{ return m_stageTemplates;}
        }

        public IList<PurchaseTemplate> Purchases
        {
            get
            {
                return m_purchaseTemplates;
            }
        }

        /// <summary>
        /// Logs and returns null on a miss instead of throwing, so callers must check the result.
        /// </summary>
        public SceneTemplate GetScene(String key)
        {
            if(!m_sceneTemplates.ContainsKey(key))
            {
                m_gameUi.LogMessage("Asked to retrieve invalid scene " + key);
                return null;
            }

            return m_sceneTemplates[key];
        }

        public TutorialTemplate GetTutorial(String key)
        {
            if(!m_tutorialTemplates.ContainsKey(key))
            {
                m_gameUi.LogMessage("Asked to retrieve invalid tutorial " + key);
                return null;
            }

            return m_tutorialTemplates[key];
        }

        public ObjectTemplate GetObject(String key)
        {
            if(!m_objectTemplates.ContainsKey(key))
            {
                m_gameUi.LogMessage("Asked to retrieve invalid object " + key);
                return null;
            }

            return m_objectTemplates[key];
        }

        public EffectTemplate GetEffect(String key)
        {
            if(!m_effectTemplates.ContainsKey(key))
            {
                m_gameUi.LogMessage("Asked to retrieve invalid effect " + key);
                return null;
            }

            return m_effectTemplates[key];
        }

        /// <summary>
        /// Linear search in document order; if two stages share an id, the first one loaded wins. A
        /// null key matches nothing, so it logs and returns null.
        /// </summary>
        public StageTemplate GetStage(String key)
        {
            foreach(StageTemplate template in m_stageTemplates)
            {
                if(StringEquals(template.ID, key))
                {
                    return template;
                }
            }

            m_gameUi.LogMessage("Asked to retrieve invalid stage " + key);
            return null;
        }

        /// <summary>
        /// Returns true only when at least one stage is loaded in total, counting earlier calls.
        /// Any exception is caught and logged, and false is returned. A malformed document or a bad
        /// int attribute therefore stops the rest of the load, but templates already stored stay in
        /// place.
        /// </summary>
        public bool ParseXml(String xmlContent)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver set, the document cannot fetch external DTDs or entities while
                // it loads.
                doc.XmlResolver = null;
                doc.LoadXml(xmlContent);

                // Top-level children also include declarations and comments, so only the element
                // named exactly "root" is processed.
                foreach (XmlNode node in doc.ChildNodes)
                {
                    if (StringEquals(node.Name, "root"))
                    {
                        foreach (XmlNode child in node.ChildNodes)
                        {
                            // Element names are matched case-sensitively; "Sprite", for example,
                            // is skipped without a log message.
                            if(StringEquals(child.Name, SpriteNode))
                            {
                                LoadSprite(child);
                            }
                            else if(StringEquals(child.Name, ObjectNode))
                            {
                                LoadObject(child);
                            }
                            else if(StringEquals(child.Name, EffectNode))
                            {
                                LoadEffect(child);
                            }
                            else if(StringEquals(child.Name, StageNode))
                            {
                                LoadStage(child);
                            }
                            else if (StringEquals(child.Name, SceneNode))
                            {
                                LoadScene(child);
                            }
                            else if (StringEquals(child.Name, TutorialNode))
                            {
                                LoadTutorial(child);
                            }
                            else if (StringEquals(child.Name, PurchaseNode))
                            {
                                LoadPurchase(child);
                            }
                        }
                    }
                }

                return m_stageTemplates.Count > 0;
            }
            catch(Exception e)
            {
                m_gameUi.LogMessage("Exception loading xml content: " + e);                
            }

            return false;
        }

        /// <summary>
        /// Registers the sprite template first, then each valid animation child, and finally, on
        /// request, loads the sprite data. Loading comes last so that it sees every animation. A
        /// sprite without an id is dropped with a log message.
        /// </summary>
        private void LoadSprite(XmlNode node)
        {   
            String id = GetAttribute(node, "id", null);
            if(id == null)
            {
                m_gameUi.LogMessage("Attribute 'id' not found for sprite!");
                return;
            }
            
            // Scale defaults to 1 and each collision coordinate to 0.5 when the attribute is
            // absent.
            float scale = GetFloatAttribute(node, "scale", 1.0f);
            
            m_gameUi.LogMessage("Registering sprite " + id);
            
            float collisionX = GetFloatAttribute(node, "collisionx", 0.5f);            
            float collisionY = GetFloatAttribute(node, "collisiony", 0.5f);
            // Only the value 1 triggers data loading; any other number, including 2, only
            // registers.
            int load = GetIntAttribute(node, "load", 0);
            
            int detail = GetIntAttribute(node, "detail", 0);            

            m_gameUi.RegisterSpriteTemplate(id, scale, collisionX, collisionY, detail);
            
            foreach (XmlNode childNode in node.ChildNodes)
            {
                if(StringEquals(childNode.Name, AnimationNode))
                {
                    String animationType = GetAttribute(childNode, "type", null);
                    
                    if(animationType == null)                    
                    {
                        m_gameUi.LogMessage("No animation type for sprite " + id);
                        continue;
                    }
                    
                    // A bad animation child is logged and skipped with continue, so its siblings
                    // still register.
                    if (!s_animationTypes.ContainsKey(animationType))
                    {
                        m_gameUi.LogMessage("Unknown animation type " + animationType + " for sprite " + id);
                        continue;
                    }

                    int type = s_animationTypes[animationType];
                    
                    String resourceId = GetAttribute(childNode, "resourceId", null);
                    if (resourceId == null)
                    {
                        m_gameUi.LogMessage("No resource type for sprite " + id + ", animation " + animationType);
                        continue;
                    }
                    
                    // Frames defaults to 1 and speed to 0 when absent; the speed value is passed
                    // as the frames-per-second argument.
                    int frames = GetIntAttribute(childNode, "frames", 1);
                    float fps = GetFloatAttribute(childNode, "speed", 0.0f);
                    float pivotX = GetFloatAttribute(childNode, "pivotx", 0.0f);
                    float pivotY = GetFloatAttribute(childNode, "pivoty", 0.0f);

                    m_gameUi.LogMessage("Registering animation " + type + ", resourceId " + resourceId);
                    
                    // The resource id is passed for both resource arguments.
                    m_gameUi.RegisterSpriteAnimation(id, type, resourceId, resourceId, frames, fps, pivotX, pivotY);
                }
            }

            if (load == 1)
            {
                m_gameUi.LoadSpriteData(id);
            }
        }

        /// <summary>
        /// Needs id, spriteId and a nonzero type; otherwise it logs and stores nothing. Type 0
        /// counts as missing, so an explicit type="0" is rejected too.
        /// </summary>
        private void LoadEffect(XmlNode node)
        {
            String id = GetAttribute(node, "id", null);
            if(id == null)
            {
                m_gameUi.LogMessage("Attribute 'id' not found for effect!");
                return;
            }
            
            String spriteId = GetAttribute(node, "spriteId", null);
            if(spriteId == null)
            {
                m_gameUi.LogMessage("Attribute 'spriteId' not found for effect " + id);
                return;
            }

            int type = GetIntAttribute(node, "type", 0);
            if (type == 0)
            {
                m_gameUi.LogMessage("Attribute 'type' not found for effect " + id);
                return;
            }

            // Numeric timing values default to 0 when absent.
            float speed = GetFloatAttribute(node, "speed", 0);
            float duration = GetFloatAttribute(node, "duration", 0);
            float fade = GetFloatAttribute(node, "fade", 0);
            float fadeIn = GetFloatAttribute(node, "fadeIn", 0);
                        
            m_gameUi.LogMessage("Registering effect " + id);
            
            // The constructor takes duration before speed, which is the reverse of the order the
            // attributes are read in.
            m_effectTemplates[id] = new EffectTemplate(id, spriteId, type, duration, speed, fade, fadeIn);
        }

        /// <summary>
        /// Needs id, image and text; a missing one logs and skips the tutorial.
        /// </summary>
        private void LoadTutorial(XmlNode node)
        {
            String id = GetAttribute(node, "id", null);
            if (id == null)
            {
                m_gameUi.LogMessage("Attribute 'id' not found for turorial!");
                return;
            }

            String imageName = GetAttribute(node, "image", null);
            if (imageName == null)
            {
                m_gameUi.LogMessage("Attribute 'image' not found for turorial " + id);
                return;
            }

            String text = GetAttribute(node, "text", null);
            if (text == null)
            {
                m_gameUi.LogMessage("Attribute 'text' not found for turorial " + id);
                return;
            }

            // "\\n" in C# is a backslash followed by n, so the two-character sequence written in
            // the attribute becomes a real line break; "Tap\nhere" becomes two lines.
            m_tutorialTemplates[id] = new TutorialTemplate(id, imageName, text.Replace("\\n", "\n"));
        }

        /// <summary>
        /// Needs id, image, name and text; a missing one skips the purchase. Purchases are
        /// appended, so duplicate ids are kept.
        /// </summary>
        private void LoadPurchase(XmlNode node)
        {
            String id = GetAttribute(node, "id", null);
            if (id == null)
            {
                m_gameUi.LogMessage("Attribute 'id' not found for purchase!");
                return;
            }

            String icon = GetAttribute(node, "image", null);
            if (icon == null)
            {
                m_gameUi.LogMessage("Attribute 'image' not found for purchase " + id);
                return;
            }

            String name = GetAttribute(node, "name", null);
            if (name == null)
            {
                m_gameUi.LogMessage("Attribute 'name' not found for purchase " + id);
                return;
            }

            String text = GetAttribute(node, "text", null);
            if (text == null)
            {
                m_gameUi.LogMessage("Attribute 'text' not found for purchase " + id);
                return;
            }

            // When absent this is "", and Split gives an array holding one empty string rather
            // than an empty array; "a|b" gives ["a", "b"].
            String idsStr = GetAttribute(node, "ids", "");
            
            float money = GetFloatAttribute(node, "money", 0);
            int amulets = GetIntAttribute(node, "amulets", 0);

            // The "image" attribute ends up as the template's Image, and the text gets the same
            // line-break conversion as tutorials.
            m_purchaseTemplates.Add(new PurchaseTemplate(id, money, amulets, name, text.Replace("\\n", "\n"), icon, idsStr.Split('|')));
        }

        /// <summary>
        /// Only id is required; background and foreground stay null when absent.
        /// </summary>
        private void LoadScene(XmlNode node)
        {
            String id = GetAttribute(node, "id", null);
            if (id == null)
            {
                m_gameUi.LogMessage("Attribute 'id' not found for scene!");
                return;
            }

            String backgroundId = GetAttribute(node, "background", null);
            String foregroundId = GetAttribute(node, "foreground", null);

            SceneTemplate template = new SceneTemplate(id, backgroundId, foregroundId);
            
            m_gameUi.LogMessage("Registering scene " + id);

            m_sceneTemplates[id] = template;
        }

        /// <summary>
        /// The stage is added even if none of its levels are valid. Its level list follows document
        /// order, which drives first-level and next-level lookups.
        /// </summary>
        private void LoadStage(XmlNode node)
        {
            String id = GetAttribute(node, "id", null);
            if (id == null)
            {
                m_gameUi.LogMessage("Attribute 'id' not found for stage!");
                return;
            }

            String levelIcon = GetAttribute(node, "levelIcon", null);
            String levelIconLock = GetAttribute(node, "levelIconLock", null);
            String stageIcon = GetAttribute(node, "stageIcon", null);
            String stageIconLock = GetAttribute(node, "stageIconLock", null);
            String bg = GetAttribute(node, "background", null);

            StageTemplate template = new StageTemplate(id, stageIcon, stageIconLock, levelIcon, levelIconLock, bg);

            foreach (XmlNode childNode in node.ChildNodes)
            {
                if(StringEquals(childNode.Name, LevelNode))
                {
                    // The stage id is passed down so that each level records its owning stage;
                    // invalid levels come back null and are left out.
                    LevelTemplate levelTemplate = LoadLevel(childNode, id);
                    if(levelTemplate != null)
                    {
                        template.AddLevel(levelTemplate);
                    }
                }
            }

            m_gameUi.LogMessage("Registering stage " + id);

            m_stageTemplates.Add(template);
        }

        /// <summary>
        /// Needs id, sceneId and definition, and returns null otherwise. Tutorial may stay null,
        /// and time and the star thresholds default to 0.
        /// </summary>
        private LevelTemplate LoadLevel(XmlNode node, string stageId)
        {
            String id = GetAttribute(node, "id", null);
            if (id == null)
            {
                m_gameUi.LogMessage("Attribute 'id' not found for level!");
                return null;
            }

            String sceneId = GetAttribute(node, "sceneId", null);
            if (sceneId == null)
            {
                m_gameUi.LogMessage("Attribute 'sceneId' not found for level!");
                return null;
            }

            String definition = GetAttribute(node, "definition", null);
            if(definition == null)
            {
                m_gameUi.LogMessage("Attribute 'definition' not found for level!");
                return null;
            }

            String tutorial = GetAttribute(node, "tutorial", null);

            int time = GetIntAttribute(node, "time", 0);
            int twoStarsScore = GetIntAttribute(node, "twoStars", 0);
            int threeStarsScore = GetIntAttribute(node, "threeStars", 0);

            // An absent target becomes [""]; "a;b" becomes ["a", "b"].
            String [] target = GetAttribute(node, "target", string.Empty).Split(';');

            // The sceneId fills the template's BackgroundId field.
            return new LevelTemplate(stageId, id, sceneId, time, twoStarsScore, threeStarsScore, definition, target, tutorial);
        }

        /// <summary>
        /// Builds outlines from point and shape children. Point children directly under the object
        /// collect into a current list. Each shape element saves the current list, if one exists,
        /// as an outline and starts a new list with its own points. Later bare points join that
        /// list. For point, point, shape(3 points) the result is two outlines of 2 and 3 points.
        /// The return value is not used by ParseXml.
        /// </summary>
        private ObjectTemplate LoadObject(XmlNode node)
        {
            String id = GetAttribute(node, "id", null);
            if(id == null)
            {
                m_gameUi.LogMessage("Attribute 'id' not found for object!");
                return null;
            }

            int type = GetIntAttribute(node, "type", 0);
            int shape = GetIntAttribute(node, "shape", 0);

            // Zero means missing or invalid for both type and shape, so the object is skipped.
            if (type == 0 || shape == 0)
            {
                m_gameUi.LogMessage("Zero object or shape type for object " + id);
                return null;
            }

            int width = GetIntAttribute(node, "width", 0);
            int height = GetIntAttribute(node, "height", 0);
            int health = GetIntAttribute(node, "health", 0);
            // Width, height and health default to 0, and material to the empty string.
            String material = GetAttribute(node, "material", string.Empty);

            List<Vector2> points = null;
            List<Vector2[]> shapes = new List<Vector2[]>();
            
            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (StringEquals(childNode.Name,PointNode))
                {
                    if (points == null)
                    {
                        points = new List<Vector2>();
                    }

                    float x = GetFloatAttribute(childNode, "x", 0.0f);
                    float y = GetFloatAttribute(childNode, "y", 0.0f);

                    points.Add(new Vector2(x,y));
                }
                else if (StringEquals(childNode.Name,ShapeNode))
                {
                    // Saves the points gathered so far before starting the shape's own list, so no
                    // earlier points are lost.
                    if (points != null)
                    {
                        shapes.Add(points.ToArray());
                    }

                    points = new List<Vector2>();

                    foreach (XmlNode pointNode in childNode.ChildNodes)
                    {
                        if (StringEquals(pointNode.Name,PointNode))
                        {
                            float x = GetFloatAttribute(pointNode, "x", 0.0f);
                            float y = GetFloatAttribute(pointNode, "y", 0.0f);

                            // Inside a shape, x and y child elements override the x and y
                            // attributes; the last child of each name wins.
                            foreach (XmlNode coordinateNode in pointNode.ChildNodes)
                            {
                                if (StringEquals(coordinateNode.Name, "x"))
                                {                                    
                                    x = ParseFloat(coordinateNode.InnerText, 0.0f);
                                }
                                else if (StringEquals(coordinateNode.Name, "y"))
                                {
                                    y = ParseFloat(coordinateNode.InnerText, 0.0f);
                                }
                            }                            

                            points.Add(new Vector2(x,y));
                        }
                    }
                }
            }

            // Saves the last open list. An object with no point or shape children ends up with an
            // empty Shapes array.
            if (points != null)
            {
                shapes.Add(points.ToArray());
            }            

            m_objectTemplates[id] = new ObjectTemplate(id, type, shape, health, width, height, material, shapes.ToArray());

            return m_objectTemplates[id];
        }

        /// <summary>
        /// Attributes is null for non-element nodes, which then get the default as well.
        /// </summary>
        public static String GetAttribute(XmlNode node, String attribute, String def)
        {
            if (node.Attributes != null && node.Attributes.GetNamedItem(attribute) != null)
            {
                return node.Attributes.GetNamedItem(attribute).Value;
            }
            return def;
        }

        /// <summary>
        /// Parses with the current culture and throws on non-numeric or empty text. Inside ParseXml
        /// this aborts the rest of the load.
        /// </summary>
        public static int GetIntAttribute(XmlNode node, String attribute, int def)
        {
            if (node.Attributes != null && node.Attributes.GetNamedItem(attribute) != null)
            {
                return int.Parse(node.Attributes.GetNamedItem(attribute).Value);
            }            
            return def;
        }

        /// <summary>
        /// Reads plain hex digits without a prefix: "FF00FF" gives 16711935, and eight digits with
        /// the top bit set give a negative value, such as "FFFFFFFF" giving -1.
        /// </summary>
        public static int GetColorAttribute(XmlNode node, String attribute, int def)
        {
            if (node.Attributes != null && node.Attributes.GetNamedItem(attribute) != null)
            {
                return int.Parse(node.Attributes.GetNamedItem(attribute).Value, NumberStyles.HexNumber);
            }
            return def;
        }

        public static float GetFloatAttribute(XmlNode node, String attribute, float def)
        {
            if (node.Attributes != null && node.Attributes.GetNamedItem(attribute) != null)
            {
                return ParseFloat(node.Attributes.GetNamedItem(attribute).Value, def);
            }
            return def;
        }
        
        /// <summary>
        /// Commas become dots before parsing with the invariant culture, so "1,5" gives 1.5. Text
        /// that has both a comma and a dot, such as "1,000.5", becomes "1.000.5", fails, and gives
        /// the default. On failure TryParse leaves ret at 0, so the default is returned explicitly.
        /// </summary>
        public static float ParseFloat(String value, float def)
        {
            float ret = def;
            if (float.TryParse(value.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out ret))
            {
                return ret;
            }
            return def;
        }        

        /// <summary>
        /// string.Equals(string) compares ordinally and case-sensitively; a null first argument
        /// throws.
        /// </summary>
        public static bool StringEquals(String one, String another)
        {
            return one.Equals(another);
        }        
    }
}
