// Stand-in for the Unity engine: the value types (vectors, rects, bounds, colours) with the
// operators the code uses, Mathf and Time. Vector equality is approximate, as in Unity.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 one => new Vector2(1f, 1f);

        public float sqrMagnitude => x * x + y * y;

        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a - b).sqrMagnitude);

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;

        internal static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);

        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);

        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;

        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

        public bool Equals(Vector2 other) => x.Equals(other.x) && y.Equals(other.y);

        public override bool Equals(object other) => other is Vector2 v && Equals(v);

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;

        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        internal static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);

        public override bool Equals(object other) => other is Vector3 v && Equals(v);

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    // Transforms carry no rotation in the stand-in; a rotation is passed along only.
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        private float m_x;
        private float m_y;
        private float m_width;
        private float m_height;

        public Rect(float x, float y, float width, float height)
        {
            m_x = x;
            m_y = y;
            m_width = width;
            m_height = height;
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x => m_x;

        public float y => m_y;

        public float width => m_width;

        public float height => m_height;

        /// <summary>
        /// In Unity, xMin is x and xMax is x + width even for a negative width, so xMax can be less
        /// than xMin. This stub orders the two, so xMin is always the smaller edge; yMin and yMax
        /// below, and min, do the same.
        /// </summary>
        public float xMin => Math.Min(m_x, m_x + m_width);

        public float xMax => Math.Max(m_x, m_x + m_width);

        public float yMin => Math.Min(m_y, m_y + m_height);

        public float yMax => Math.Max(m_y, m_y + m_height);

        public Vector2 min => new Vector2(xMin, yMin);

        public Vector2 center => new Vector2(m_x + m_width / 2f, m_y + m_height / 2f);

        public Vector2 size => new Vector2(m_width, m_height);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", m_x, m_y, m_width, m_height);
    }

    public struct Bounds
    {
        private Vector3 m_center;
        private Vector3 m_extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_center = center;
            m_extents = size * 0.5f;
        }

        public Vector3 center => m_center;

        public Vector3 extents => m_extents;

        public Vector3 size => m_extents * 2f;

        internal Vector3 min => m_center - m_extents;

        internal Vector3 max => m_center + m_extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point);
            Vector3 hi = Vector3.Max(max, point);
            m_center = (lo + hi) * 0.5f;
            m_extents = (hi - lo) * 0.5f;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b)
            : this(r, g, b, 1f)
        {
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;

        public static int Max(int a, int b) => a > b ? a : b;

        public static float Min(float a, float b) => a < b ? a : b;

        public static int Min(int a, int b) => a < b ? a : b;

        public static float Abs(float f) => Math.Abs(f);

        /// <summary>Equal within a small epsilon scaled to the values' size.</summary>
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        /// <summary>Halves round to even: 6.5 gives 6, 7.5 gives 8.</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);

        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    /// <summary>Moved on by StandIn.Frame only; never rewound.</summary>
    public static class Time
    {
        private static float _time;
        private static float _unscaledTime;
        private static float _deltaTime;
        private static int _frameCount;

        /// <summary>Game time, in seconds.</summary>
        public static float time => _time;

        /// <summary>Real time, in seconds; the stand-in has no time scale, so it moves with time.</summary>
        public static float unscaledTime => _unscaledTime;

        public static int frameCount => _frameCount;

        /// <summary>The length of the frame that runs, in seconds (what StandIn.Frame was given).</summary>
        public static float deltaTime => _deltaTime;

        internal static void Advance(float deltaTime)
        {
            _frameCount++;
            _deltaTime = deltaTime;
            _time += deltaTime;
            _unscaledTime += deltaTime;
        }
    }
}
