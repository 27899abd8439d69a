/*
 * Checks the byte form of the carve log. It writes records to a ZDO field and reads them back,
 * drops a repeated record, and treats null or empty data as no records. It also reads single
 * records written in older format numbers and checks that fields those formats lack come back as
 * defaults.
 */
using System.Collections.Generic;
using HearthBelow.VoxelMagic;
using UnityEngine;
using Xunit;

namespace HearthBelow.Tests;

public class CarveLogTests
{
	/// <summary>
	/// Four records with distinct Ids and Sequences that, between them, set Shape, Direction, Depth
	/// and Power, so a round trip covers each of these fields.
	/// </summary>
	private static readonly CarveOp[] Ops =
	{
		new() { Id = 1, Sequence = 10, Type = 0, Shape = 1, Point = new Vector3(1f, 2f, 3f), Radius = 1.5f, FloorHeight = -4f },
		new() { Id = 2, Sequence = 11, Type = 3, Point = Vector3.one, Radius = 1f, Direction = Vector3.up, Depth = 2.5f, FloorHeight = 0f },
		new() { Id = 3, Sequence = 12, Type = 2, Shape = 2, Point = Vector3.zero, Radius = 2f, Direction = Vector3.right, FloorHeight = 1f },
		new() { Id = 4, Sequence = 13, Type = 5, Point = Vector3.up, Radius = 3f, Depth = 0.5f, Power = 0.25f, FloorHeight = 2f },
	};

	[Fact]
	public void TheLogKeptInAZdoReadsBackRecordForRecord()
	{
		var zdo = new ZDO(Vector3.zero, 0, 0);
		zdo.Set(CarveData.ZdoKey, CarveData.Write(Ops));
		Assert.Equal(Ops, CarveData.Read(zdo.GetByteArray(CarveData.ZdoKey)));
	}

	[Fact]
	public void ARepeatedRecordIsReadOnceAndNoDataHoldsNone()
	{
		// A fifth record repeating Id 1 with Sequence 99 is appended; reading must still give back
		// exactly the original four.
		CarveOp again = Ops[0];
		again.Sequence = 99;
		Assert.Equal(Ops, CarveData.Read(CarveData.Write(new List<CarveOp>(Ops) { again })));
		Assert.Empty(CarveData.Read(null));
		Assert.Empty(CarveData.Read([]));
	}

	[Fact]
	public void OlderFormatsReadWithTheDefaultsOfTheirDay()
	{
		var v1 = new ZPackage();
		v1.Write(5);
		v1.Write(new Vector3(1f, 2f, 3f));
		v1.Write(2f);
		// A format 1 record carries only Id 5, Point and Radius 2, so Sequence, Type and Shape
		// read as 0 and FloorHeight as negative infinity.
		CarveOp first = CarveOp.Read(new ZPackage(v1.GetArray()), 1);
		Assert.Equal((5, 0L, (byte)0, (byte)0, 2f, float.NegativeInfinity), (first.Id, first.Sequence, first.Type, first.Shape, first.Radius, first.FloorHeight));

		// Format 6 has no Sequence and carries a box's Direction only from format 8 on.
		var v6 = new ZPackage();
		v6.Write(6);
		v6.Write((byte)2);
		v6.Write((byte)2);
		v6.Write(Vector3.zero);
		v6.Write(1f);
		v6.Write(0.5f);
		// The trailing 77 is not part of the record; ReadInt returning it after Read(box, 6) shows
		// that the record consumed exactly Id, two bytes, Point, Radius and FloorHeight, with no
		// Direction.
		v6.Write(77);
		var box = new ZPackage(v6.GetArray());
		CarveOp read = CarveOp.Read(box, 6);
		Assert.Equal((6, 0.5f, Vector3.zero.ToString(), 77), (read.Id, read.FloorHeight, read.Direction.ToString(), box.ReadInt()));
	}
}
