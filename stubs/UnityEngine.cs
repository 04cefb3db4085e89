// Stand-in of the game's engine API (UnityEngine): plain maths, a seeded random source, and draws that are recorded instead of rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Quaternion
    {
        public static readonly Quaternion identity = new Quaternion();
    }

    public struct Matrix4x4
    {
        public Vector3 position, scale;
        /// <summary>
        /// Rotation is dropped here and only position and scale are kept, unlike Unity, where TRS
        /// builds a full transform matrix.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { position = pos, scale = s };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }

    /// <summary>One random source for the engine and the game; InitState makes a run repeatable.</summary>
    public static class Random
    {
        internal static System.Random source = new System.Random();
        public static void InitState(int seed) => source = new System.Random(seed);
        public static float value => (float)source.NextDouble();
        public static int Range(int min, int max) => source.Next(min, max);
    }

    public class Texture2D
    {
        public string name;
    }

    public class Shader
    {
        public string name;
        /// <summary>
        /// Different names can get the same ID here, as it is the string hash; Unity gives each
        /// name its own.
        /// </summary>
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material
    {
        public Texture2D mainTexture;
        public Shader shader;
    }

    public class MaterialPropertyBlock
    {
        public readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color c) => colors[id] = c;
    }

    public class Mesh { }

    public class Camera { }

    /// <summary>Nothing is rendered: each draw is recorded with its material and, when given, the colours of its property block.</summary>
    public static class Graphics
    {
        public class Draw
        {
            public Material material;
            public Matrix4x4 matrix;
            public Color? color;
        }

        public static readonly List<Draw> Draws = new List<Draw>();

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) =>
            DrawMesh(mesh, matrix, material, layer, null, 0, null);

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submesh, MaterialPropertyBlock properties)
        {
            Color? color = null;
            if (properties != null)
            {
                // Only the last colour the block yields is kept here; Unity applies all of them.
                foreach (Color c in properties.colors.Values) color = c;
            }
            Draws.Add(new Draw { material = material, matrix = matrix, color = color });
        }
    }
}
