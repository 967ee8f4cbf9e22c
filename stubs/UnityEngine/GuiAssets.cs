// Stand-in for the engine's drawing assets: Texture, Texture2D (a pixel array), Sprite (a rectangle
// of a texture) and Material.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        int Index(int x, int y) => Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1);
        public void SetPixel(int x, int y, Color color) => pixels[Index(x, y)] = color;
        /// <summary>
        /// Apply does nothing in this stub; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;

        /// <summary>
        /// The pivot is dropped here; Unity's Sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect };
    }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;

        public Material(Material source)
        {
            color = source.color;
            name = source.name;
        }
    }
}
