// Stand-in for the Unity engine's math types (Vector2, Vector3, Color, Mathf): only what the mod calls.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector2
{
	public float x, y;

	public Vector2(float x, float y)
	{
		this.x = x;
		this.y = y;
	}

	public static Vector2 zero => new(0f, 0f);
	public static Vector2 one => new(1f, 1f);

	public static Vector2 operator *(Vector2 v, float d) => new(v.x * d, v.y * d);
}

public struct Vector3
{
	public float x, y, z;

	public Vector3(float x, float y, float z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public static Vector3 zero => new(0f, 0f, 0f);
	public static Vector3 one => new(1f, 1f, 1f);
	public static Vector3 up => new(0f, 1f, 0f);
	public static Vector3 right => new(1f, 0f, 0f);
	public static Vector3 forward => new(0f, 0f, 1f);

	public float this[int index]
	{
		get => index switch { 0 => x, 1 => y, 2 => z, _ => throw new IndexOutOfRangeException() };
		set
		{
			if (index == 0) x = value;
			else if (index == 1) y = value;
			else if (index == 2) z = value;
			else throw new IndexOutOfRangeException();
		}
	}

	public float sqrMagnitude => x * x + y * y + z * z;
	public float magnitude => MathF.Sqrt(sqrMagnitude);

	public Vector3 normalized
	{
		get
		{
			float length = magnitude;
			return length > 1e-5f ? this / length : zero;
		}
	}

	public static Vector3 Cross(Vector3 a, Vector3 b) =>
		new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

	public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	public static Vector3 operator *(float d, Vector3 a) => a * d;
	public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

	public override string ToString() =>
		string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Color
{
	public float r, g, b, a;

	public Color(float r, float g, float b, float a = 1f)
	{
		this.r = r;
		this.g = g;
		this.b = b;
		this.a = a;
	}

	public static Color white => new(1f, 1f, 1f, 1f);
}

public static class Mathf
{
	public const float PI = MathF.PI;

	public static float Abs(float f) => MathF.Abs(f);
	public static float Sqrt(float f) => MathF.Sqrt(f);
	public static float Sin(float f) => MathF.Sin(f);
	public static float Cos(float f) => MathF.Cos(f);
	public static float Pow(float f, float p) => MathF.Pow(f, p);
	public static float Floor(float f) => MathF.Floor(f);
	public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
	public static float Sign(float f) => f >= 0f ? 1f : -1f;
	public static float Max(float a, float b) => a > b ? a : b;
	public static float Min(float a, float b) => a < b ? a : b;
	public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
	public static float Clamp01(float value) => Clamp(value, 0f, 1f);
	public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

	public static float SmoothStep(float from, float to, float t)
	{
		t = Clamp01(t);
		t = -2f * t * t * t + 3f * t * t;
		return to * t + from * (1f - t);
	}

	public static float MoveTowards(float current, float target, float maxDelta) =>
		Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;

	public static bool Approximately(float a, float b) =>
		Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), float.Epsilon * 8f);
}
