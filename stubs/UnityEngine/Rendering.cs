// Stand-in for the Unity engine: plain data holders for what is drawn or heard (nothing is). Sounds that start are
// recorded in Host.Sounds for the host to print.
using System.Globalization;

namespace UnityEngine
{
    public enum LightShadows { None, Hard, Soft }

    public class Texture : Object { }
    public class Sprite : Object { }
    public class AudioClip : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Any name yields a new shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public Vector2 mainTextureScale = new Vector2(1, 1);

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            color = source.color;
            mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale;
        }
    }

    public class Renderer : Component
    {
        public Material material;
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static Material skybox;
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var g in Engine.ActiveObjects())
                    if (g.CompareTag("MainCamera") && g.GetComponent<Camera>() != null) return g.GetComponent<Camera>();
                return null;
            }
        }
    }

    public class AudioSource : Behaviour
    {
        public float volume = 1f;
        public AudioClip clip;
        public bool loop;
        /// <summary>
        /// Stays true until Stop, since no clip ever ends here; in Unity it turns false when a
        /// non-looping clip finishes.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            Record(clip, volume);
        }

        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip clip, float volumeScale) => Record(clip, volume * volumeScale);

        static void Record(AudioClip clip, float volume)
        {
            if (clip != null) Host.Sounds.Add(clip.name + " " + volume.ToString("0.##", CultureInfo.InvariantCulture));
        }
    }
}
