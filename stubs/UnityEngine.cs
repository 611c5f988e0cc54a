// Stand-in for Unity, not Unity: only what the mod uses. GUI.DrawTexture prints what it would draw.
namespace UnityEngine
{
    public class Texture2D { public string name; }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => $"({x}, {y}, {width}, {height})";
    }

    public static class GUI
    {
        public static void DrawTexture(Rect position, Texture2D image) => System.Console.WriteLine($"GUI.DrawTexture {image?.name} at {position}");
    }
}
