// Stand-in for the Unity engine (not the engine): shaders, materials and property blocks as stored property data.
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed class PropertySheet
    {
        internal Dictionary<int, float> floats = new Dictionary<int, float>();
        internal Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>();
        internal Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>();

        internal bool Has(int id)
        {
            return floats.ContainsKey(id) || colors.ContainsKey(id) || textures.ContainsKey(id);
        }

        internal bool IsEmpty
        {
            get { return floats.Count == 0 && colors.Count == 0 && textures.Count == 0; }
        }

        internal void Clear()
        {
            floats.Clear();
            colors.Clear();
            textures.Clear();
            scales.Clear();
            offsets.Clear();
        }

        internal void CopyFrom(PropertySheet other)
        {
            floats = new Dictionary<int, float>(other.floats);
            colors = new Dictionary<int, Color>(other.colors);
            textures = new Dictionary<int, Texture>(other.textures);
            scales = new Dictionary<int, Vector2>(other.scales);
            offsets = new Dictionary<int, Vector2>(other.offsets);
        }

        internal float GetFloat(int id)
        {
            return floats.TryGetValue(id, out float value) ? value : 0f;
        }

        internal Color GetColor(int id)
        {
            return colors.TryGetValue(id, out Color value) ? value : default(Color);
        }

        internal Texture GetTexture(int id)
        {
            return textures.TryGetValue(id, out Texture value) ? value : null;
        }

        internal Vector2 GetScale(int id)
        {
            return scales.TryGetValue(id, out Vector2 value) ? value : Vector2.one;
        }

        internal Vector2 GetOffset(int id)
        {
            return offsets.TryGetValue(id, out Vector2 value) ? value : Vector2.zero;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> propertyIds = new Dictionary<string, int>();
        internal readonly PropertySheet defaults = new PropertySheet();
        internal readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        internal int renderQueue = 2000;

        /// <summary>
        /// Property defaults come from fixed lists picked by name: the TextMeshPro/ and Universal
        /// Render Pipeline/ prefixes, Standard, or names containing Particles/; any other name
        /// yields a shader with no properties and no tags.
        /// </summary>
        private Shader(string shaderName)
        {
            name = shaderName;
            bool particles = shaderName.Contains("Particles/");
            if (shaderName.StartsWith("TextMeshPro/"))
            {
                AddTexture("_MainTex");
                AddColor("_FaceColor", Color.white);
                AddColor("_OutlineColor", Color.black);
                AddFloat("_OutlineWidth", 0f);
                AddFloat("_OutlineSoftness", 0f);
                AddFloat("_FaceDilate", 0f);
                tags["RenderType"] = "Transparent";
                renderQueue = 3000;
            }
            else if (shaderName.StartsWith("Universal Render Pipeline/"))
            {
                AddTexture("_BaseMap");
                AddColor("_BaseColor", Color.white);
                AddFloat("_Cutoff", 0.5f);
                AddFloat("_Surface", 0f);
                AddFloat("_Blend", 0f);
                AddFloat("_AlphaClip", 0f);
                AddFloat("_SrcBlend", 1f);
                AddFloat("_DstBlend", 0f);
                AddFloat("_ZWrite", 1f);
                AddFloat("_Cull", 2f);
                AddFloat("_QueueOffset", 0f);
                if (particles || !shaderName.EndsWith("/Unlit"))
                {
                    AddColor("_EmissionColor", Color.black);
                    AddTexture("_EmissionMap");
                }
                if (!particles)
                {
                    AddTexture("_MainTex");
                    AddColor("_Color", Color.white);
                    AddFloat("_SrcBlendAlpha", 1f);
                    AddFloat("_DstBlendAlpha", 0f);
                }
                if (!particles && !shaderName.EndsWith("/Unlit"))
                {
                    AddTexture("_BumpMap");
                    AddFloat("_Smoothness", 0.5f);
                    AddFloat("_Metallic", 0f);
                    AddFloat("_SpecularHighlights", 1f);
                    AddFloat("_EnvironmentReflections", 1f);
                    AddFloat("_ReceiveShadows", 1f);
                }
                tags["RenderType"] = "Opaque";
            }
            else if (shaderName == "Standard" || particles)
            {
                AddTexture("_MainTex");
                AddColor("_Color", Color.white);
                AddColor("_EmissionColor", Color.black);
                AddTexture("_EmissionMap");
                AddFloat("_Cutoff", 0.5f);
                AddFloat("_Mode", 0f);
                AddFloat("_SrcBlend", 1f);
                AddFloat("_DstBlend", 0f);
                AddFloat("_ZWrite", 1f);
                tags["RenderType"] = "Opaque";
            }
        }

        private void AddFloat(string property, float value)
        {
            defaults.floats[PropertyToID(property)] = value;
        }

        private void AddColor(string property, Color value)
        {
            defaults.colors[PropertyToID(property)] = value;
        }

        private void AddTexture(string property)
        {
            defaults.textures[PropertyToID(property)] = null;
        }

        /// <summary>
        /// Any non-empty name yields a shader here, created and cached on first use; Unity's
        /// Shader.Find returns null for names it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!shaders.TryGetValue(name, out Shader shader) || !shader)
            {
                shader = new Shader(name);
                shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!propertyIds.TryGetValue(name, out int id))
            {
                id = propertyIds.Count + 1;
                propertyIds[name] = id;
            }
            return id;
        }
    }

    public class Material : Object
    {
        internal Shader shader;
        internal PropertySheet properties = new PropertySheet();
        internal HashSet<string> keywords = new HashSet<string>();
        internal Dictionary<string, string> overrideTags = new Dictionary<string, string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            if (shader != null) properties.CopyFrom(shader.defaults);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties.CopyFrom(source.properties);
            keywords = new HashSet<string>(source.keywords);
            overrideTags = new Dictionary<string, string>(source.overrideTags);
            queue = source.queue;
        }

        internal override Object CloneObject()
        {
            Material copy = (Material)base.CloneObject();
            copy.properties = new PropertySheet();
            copy.properties.CopyFrom(properties);
            copy.keywords = new HashSet<string>(keywords);
            copy.overrideTags = new Dictionary<string, string>(overrideTags);
            return copy;
        }

        public int renderQueue
        {
            get { return queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; }
            set { queue = Mathf.Clamp(value, -1, 5000); }
        }

        public bool HasProperty(int nameID)
        {
            return properties.Has(nameID);
        }

        public bool HasProperty(string name)
        {
            return properties.Has(Shader.PropertyToID(name));
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return keywords.Contains(keyword);
        }

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) overrideTags.Remove(tag);
            else overrideTags[tag] = val;
        }

        /// <summary>
        /// searchFallbacks is ignored here; Unity also searches fallback shaders when it is true.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks)
        {
            if (overrideTags.TryGetValue(tag, out string value)) return value;
            return shader != null && shader.tags.TryGetValue(tag, out value) ? value : string.Empty;
        }

        public Color GetColor(int nameID)
        {
            return properties.GetColor(nameID);
        }

        internal Color GetColor(string name)
        {
            return properties.GetColor(Shader.PropertyToID(name));
        }

        public void SetColor(int nameID, Color value)
        {
            properties.colors[nameID] = value;
        }

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        /// <summary>
        /// Internal here, though Unity's Material.GetFloat(int) is public; the same goes for
        /// GetColor(string).
        /// </summary>
        internal float GetFloat(int nameID)
        {
            return properties.GetFloat(nameID);
        }

        public float GetFloat(string name)
        {
            return properties.GetFloat(Shader.PropertyToID(name));
        }

        public void SetFloat(int nameID, float value)
        {
            properties.floats[nameID] = value;
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(Shader.PropertyToID(name), value);
        }

        public Texture GetTexture(string name)
        {
            return properties.GetTexture(Shader.PropertyToID(name));
        }

        public void SetTexture(string name, Texture value)
        {
            properties.textures[Shader.PropertyToID(name)] = value;
        }

        public Vector2 GetTextureScale(string name)
        {
            return properties.GetScale(Shader.PropertyToID(name));
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            properties.scales[Shader.PropertyToID(name)] = value;
        }

        public Vector2 GetTextureOffset(string name)
        {
            return properties.GetOffset(Shader.PropertyToID(name));
        }

        public void SetTextureOffset(string name, Vector2 value)
        {
            properties.offsets[Shader.PropertyToID(name)] = value;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertySheet sheet = new PropertySheet();

        /// <summary>
        /// isEmpty, SetFloat and the Get accessors are internal here but public in Unity's
        /// MaterialPropertyBlock.
        /// </summary>
        internal bool isEmpty
        {
            get { return sheet.IsEmpty; }
        }

        public void Clear()
        {
            sheet.Clear();
        }

        public void SetColor(int nameID, Color value)
        {
            sheet.colors[nameID] = value;
        }

        internal Color GetColor(int nameID)
        {
            return sheet.GetColor(nameID);
        }

        internal void SetFloat(int nameID, float value)
        {
            sheet.floats[nameID] = value;
        }

        internal float GetFloat(int nameID)
        {
            return sheet.GetFloat(nameID);
        }

        public void SetTexture(int nameID, Texture value)
        {
            sheet.textures[nameID] = value;
        }

        internal Texture GetTexture(int nameID)
        {
            return sheet.GetTexture(nameID);
        }
    }
}
