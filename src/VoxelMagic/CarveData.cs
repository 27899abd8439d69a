using System.Collections.Generic;

namespace HearthBelow.VoxelMagic;

/// <summary>The carve log a terrain compiler keeps in its ZDO: a format version, a count, then the records.</summary>
public static class CarveData
{
	/// <summary>The format Write produces, the same one CarveOp.Write writes.</summary>
	public const int Version = 8;

	public static readonly int ZdoKey = "HearthBelow_CarveLog".GetStableHashCode();

	public static byte[] Write(IReadOnlyCollection<CarveOp> ops)
	{
		ZPackage package = new();
		package.Write(Version);
		package.Write(ops.Count);
		foreach (CarveOp op in ops) op.Write(package);
		return package.GetArray();
	}

	/// <summary>
	/// Each record is read in the format the log was written with. A record that repeats an earlier one's
	/// DedupKey is skipped; null or empty data holds no records.
	/// </summary>
	public static List<CarveOp> Read(byte[] data)
	{
		List<CarveOp> ops = new();
		if (data == null || data.Length == 0) return ops;
		ZPackage package = new(data);
		int version = package.ReadInt();
		int count = package.ReadInt();
		HashSet<CarveOp.Key> seen = new();
		for (int i = 0; i < count; i++)
		{
			CarveOp op = CarveOp.Read(package, version);
			if (seen.Add(op.DedupKey)) ops.Add(op);
		}
		return ops;
	}
}
