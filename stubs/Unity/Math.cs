// Stand-in for the Unity engine's math and value types (Mathf, Color, Color32, ColorUtility,
// Bounds, Random, Matrix4x4), written from this plug-in's calls; not the real engine. Plain float
// arithmetic.

using System;
using System.Globalization;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] values)
        {
            float m = values.Length > 0 ? values[0] : 0f;
            foreach (var v in values) if (v > m) m = v;
            return m;
        }
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        /// <summary>Rounds half to even, like Math.Round.</summary>
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        /// <summary>Eases from 0 to 1 as t goes from 0 to 1, then maps onto from..to.</summary>
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
    }

    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        static byte Byte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    [Serializable]
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public static class ColorUtility
    {
        /// <summary>Reads "#RRGGBB" or "#RRGGBBAA" (the # is optional).</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim().TrimStart('#');
            // Unlike Unity, this stub reads only six or eight hex digits, with or without #. Unity
            // also reads #RGB and #RGBA and named colors such as red, and treats text without # as
            // a color name.
            if (s.Length != 6 && s.Length != 8) return false;
            if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    /// <summary>An axis-aligned box: center and half size.</summary>
    [Serializable]
    public struct Bounds
    {
        Vector3 centerValue, extentsValue;
        public Bounds(Vector3 center, Vector3 size) { centerValue = center; extentsValue = size * 0.5f; }
        public Vector3 center { get => centerValue; set => centerValue = value; }
        public Vector3 extents { get => extentsValue; set => extentsValue = value; }
        public Vector3 size { get => extentsValue * 2f; set => extentsValue = value * 0.5f; }
        public Vector3 min => centerValue - extentsValue;
        public Vector3 max => centerValue + extentsValue;
        public void SetMinMax(Vector3 min, Vector3 max) { extentsValue = (max - min) * 0.5f; centerValue = min + extentsValue; }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        public override string ToString() => $"Center: {centerValue}, Extents: {extentsValue}";
    }

    /// <summary>One shared generator; InitState makes a run repeatable.</summary>
    public static class Random
    {
        static System.Random generator = new System.Random();
        /// <summary>
        /// Unlike Unity, where value and float Range include their upper bound, here value comes
        /// from NextDouble and so stays below 1, and float Range stays below max.
        /// </summary>
        public static void InitState(int seed) => generator = new System.Random(seed);
        /// <summary>A float in [0, 1].</summary>
        public static float value => (float)generator.NextDouble();
        /// <summary>A float in [min, max].</summary>
        public static float Range(float min, float max) => min + (max - min) * value;
        /// <summary>An int in [min, max), or min when max is not above min.</summary>
        public static int Range(int min, int max) => max > min ? generator.Next(min, max) : min;
    }

    /// <summary>A 4x4 matrix, mRowColumn; points are columns (m * v).</summary>
    [Serializable]
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        /// <summary>
        /// Unity throws IndexOutOfRangeException for an index outside 0 to 3. Here any such pair
        /// falls to the default case and reads or writes m33.
        /// </summary>
        public float this[int row, int column]
        {
            get
            {
                switch (row * 4 + column)
                {
                    case 0: return m00; case 1: return m01; case 2: return m02; case 3: return m03;
                    case 4: return m10; case 5: return m11; case 6: return m12; case 7: return m13;
                    case 8: return m20; case 9: return m21; case 10: return m22; case 11: return m23;
                    case 12: return m30; case 13: return m31; case 14: return m32; default: return m33;
                }
            }
            set
            {
                switch (row * 4 + column)
                {
                    case 0: m00 = value; break; case 1: m01 = value; break; case 2: m02 = value; break; case 3: m03 = value; break;
                    case 4: m10 = value; break; case 5: m11 = value; break; case 6: m12 = value; break; case 7: m13 = value; break;
                    case 8: m20 = value; break; case 9: m21 = value; break; case 10: m22 = value; break; case 11: m23 = value; break;
                    case 12: m30 = value; break; case 13: m31 = value; break; case 14: m32 = value; break; default: m33 = value; break;
                }
            }
        }

        /// <summary>Translation, rotation and scale: a point is scaled, then rotated, then moved.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var x = q * new Vector3(s.x, 0f, 0f);
            var y = q * new Vector3(0f, s.y, 0f);
            var z = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = x.x, m10 = x.y, m20 = x.z,
                m01 = y.x, m11 = y.y, m21 = y.z,
                m02 = z.x, m12 = z.y, m22 = z.z,
                m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1f,
            };
        }

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        /// <summary>Lengths of the first three columns.</summary>
        public Vector3 lossyScale => new Vector3(((Vector3)GetColumn(0)).magnitude, ((Vector3)GetColumn(1)).magnitude, ((Vector3)GetColumn(2)).magnitude);

        /// <summary>The rotation part, with the scale taken out of the columns.</summary>
        public Quaternion rotation
        {
            get
            {
                var r = ((Vector3)GetColumn(0)).normalized;
                var u = ((Vector3)GetColumn(1)).normalized;
                var f = ((Vector3)GetColumn(2)).normalized;
                if (r.sqrMagnitude == 0f || u.sqrMagnitude == 0f || f.sqrMagnitude == 0f) return Quaternion.identity;
                return Quaternion.FromAxes(r, u, f);
            }
        }

        /// <summary>The inverse of an affine matrix (the last row 0, 0, 0, 1); zero for a singular one.</summary>
        public Matrix4x4 inverse
        {
            get
            {
                // Unlike Unity, which inverts any invertible 4x4 matrix, this stub ignores the
                // bottom row and treats it as 0, 0, 0, 1, so projection matrices come out wrong.
                float c00 = m11 * m22 - m12 * m21, c01 = m02 * m21 - m01 * m22, c02 = m01 * m12 - m02 * m11;
                float det = m00 * c00 + m10 * c01 + m20 * c02;
                if (Math.Abs(det) < 1e-12f) return new Matrix4x4();
                float k = 1f / det;
                var i = new Matrix4x4
                {
                    m00 = c00 * k, m01 = c01 * k, m02 = c02 * k,
                    m10 = (m12 * m20 - m10 * m22) * k, m11 = (m00 * m22 - m02 * m20) * k, m12 = (m02 * m10 - m00 * m12) * k,
                    m20 = (m10 * m21 - m11 * m20) * k, m21 = (m01 * m20 - m00 * m21) * k, m22 = (m00 * m11 - m01 * m10) * k,
                    m33 = 1f,
                };
                var t = i.MultiplyVector(new Vector3(m03, m13, m23));
                i.m03 = -t.x; i.m13 = -t.y; i.m23 = -t.z;
                return i;
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
            return m;
        }
    }
}
