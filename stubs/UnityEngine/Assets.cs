// Stand-in for Unity asset and scene component types the scripts touch (Sprite, AudioClip,
// AudioSource, Animator, Canvas, TextAnchor): plain state, no rendering or sound. Art and audio
// are blank placeholders that carry only a name.
namespace UnityEngine
{
    public class Sprite : Object
    {
        public Rect rect = new Rect { width = 100f, height = 100f };
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
            if (isPlaying) Debug.Log("[AudioSource] Playing " + clip.name);
        }

        public void Stop() => isPlaying = false;
    }

    public class Animator : Behaviour
    {
        private readonly System.Collections.Generic.Dictionary<string, bool> m_Bools =
            new System.Collections.Generic.Dictionary<string, bool>();

        public void SetBool(string name, bool value) => m_Bools[name] = value;
    }

    public enum RenderMode { ScreenSpaceOverlay, WorldSpace }

    public enum TextAnchor { UpperCenter }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;

        public static void ForceUpdateCanvases() { }
    }
}
