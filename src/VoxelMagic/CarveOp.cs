using System;
using UnityEngine;

namespace HearthBelow.VoxelMagic;

/// <summary>One replicated modification. Id and Point together identify a record.</summary>
public struct CarveOp
{
	public int Id;

	/// <summary>Order key for the replicated log.</summary>
	public long Sequence;

	public byte Type;
	public byte Shape;
	public Vector3 Point;
	public float Radius;
	public Vector3 Direction;
	public float Depth;
	public float Power;
	public float FloorHeight;

	/// <summary>
	/// Sequence, Type and the other fields are not part of the key, so records sharing Id and Point
	/// count as duplicates.
	/// </summary>
	public Key DedupKey => new(Id, Point);

	public bool IsCarve => Type is 0 or 3;

	public bool IsCube => Shape == 1;

	public bool IsBox => Shape == 2;

	public bool IsPlane => Type is 2 or 4 or 5;

	/// <summary>How far from the point the affected keys can sit, for the dirty-region calculation.</summary>
	public float Reach => Type == 3 ? Mathf.Max(Radius, Depth) : Radius;

	public void Write(ZPackage package)
	{
		package.Write(Id);
		package.Write(Sequence);
		package.Write(Type);
		package.Write(Shape);
		package.Write(Point);
		package.Write(Radius);
		package.Write(FloorHeight);
		// Write and Read must keep the same order. Type 3 takes precedence over box shape, and
		// only type 5 carries Depth and Power.
		if (Type == 3)
		{
			package.Write(Direction);
			package.Write(Depth);
			return;
		}

		if (IsBox)
		{
			package.Write(Direction);
			return;
		}

		if (Type != 5) return;
		package.Write(Depth);
		package.Write(Power);
	}

	/// <summary>
	/// With no version given, the current format 8 is assumed, which matches what Write produces.
	/// </summary>
	public static CarveOp Read(ZPackage package) => Read(package, 8);

	/// <summary>
	///     Reads a record of the given format so a saved log decodes by the version it was written with. Fields are
	///     optional by version, with defaults for the ones older versions lack.
	/// </summary>
	public static CarveOp Read(ZPackage package, int version)
	{
		// Initializers run in written order, which is the wire order. Older formats get Sequence
		// 0, Type 0, Shape 0 and FloorHeight negative infinity.
		var op = new CarveOp { Id = package.ReadInt(), Sequence = version >= 7 ? package.ReadLong() : 0L, Type = version >= 2 ? package.ReadByte() : (byte)0, Shape = version >= 3 ? package.ReadByte() : (byte)0, Point = package.ReadVector3(), Radius = package.ReadSingle(), FloorHeight = version >= 5 ? package.ReadSingle() : float.NegativeInfinity };
		if (op.Type == 3 && version >= 4)
		{
			op.Direction = package.ReadVector3();
			op.Depth = package.ReadSingle();
		}
		else if (op.IsBox && version >= 8)
			op.Direction = package.ReadVector3();
		else if (op.Type == 5 && version >= 6)
		{
			op.Depth = package.ReadSingle();
			op.Power = package.ReadSingle();
		}

		return op;
	}

	public readonly struct Key : IEquatable<Key>
	{
		private readonly int _id;
		private readonly float _x;
		private readonly float _y;
		private readonly float _z;

		public Key(int id, Vector3 point)
		{
			_id = id;
			_x = point.x;
			_y = point.y;
			_z = point.z;
		}

		/// <summary>
		/// There is no tolerance, so points must match exactly to count as the same record.
		/// </summary>
		public bool Equals(Key other) => _id == other._id && _x == other._x && _y == other._y && _z == other._z;

		public override bool Equals(object obj)
		{
			if (obj is not Key k) return false;
			return Equals(k);
		}

		public override int GetHashCode() => (((_id * 397) ^ _x.GetHashCode()) * 397 ^ _y.GetHashCode()) * 397 ^ _z.GetHashCode();
	}
}
