/*
 * Hands out the smallest free non-negative id and takes ids back, using one bit per id. Ids 0 to
 * 31 live in a single int, and higher ids live in an array of ints that starts at 16 words and
 * doubles when full. Id n is stored at bit 31 - n of its word. The state is static, so each type
 * argument T gets its own separate pool.
 */
using System;
using UnityEngine;

namespace TeldeTix
{
// Pool of 31-bit integer ids (i.e. integers >= 0)
public class IdPool<T>
{
	private static int allocatedIds = 0; // id = [0, 31]
	private static int[] allocatedIdsArray = null; // id >= 32

	// Smallest id is 0, returns -1 if value is -1
	public static int FirstZeroBit(int value)
	{
		if(value == -1) { return -1; }
		// Binary search from the top bit: if the upper half is all ones the zero lies below it,
		// otherwise above. For example, 0xC0000000 fails every check except the two-bit one,
		// giving 2.
		uint mask = 0xffff0000;
		int pos = (value & mask) != mask ? 0 : 16;
		mask = 0xff000000 >> pos;
		if((value & mask) == mask)
		{
			pos += 8;
		}
		mask = 0xf0000000 >> pos;
		if((value & mask) == mask)
		{
			pos += 4;
		}
		mask = 0xc0000000 >> pos;
		if((value & mask) == mask)
		{
			pos += 2;
		}
		mask = 0x80000000 >> pos;
		if((value & mask) == mask)
		{
			pos += 1;
		}
		return pos;
	}

	public static int AllocateId()
	{
		int startId = 0;
		var allocZeroBit = FirstZeroBit(allocatedIds);
		if(allocZeroBit >= 0)
		{
			allocatedIds |= 1 << (31 - allocZeroBit);
			return startId + allocZeroBit;
		}
		startId += 32;
		if(allocatedIdsArray == null)
		{
			allocatedIdsArray = new int[16];
			// The new array's first id, 32, is handed out at once, so its top bit starts set.
			allocatedIdsArray[0] = Int32.MinValue; // 31st (initial) bit is set
			return startId;
		}
		int i;
		for(i = 0; i < allocatedIdsArray.Length; ++i)
		{
			allocZeroBit = FirstZeroBit(allocatedIdsArray[i]);
			if(allocZeroBit >= 0)
			{
				allocatedIdsArray[i] |= 1 << (31 - allocZeroBit);
				return startId + allocZeroBit;
			}
			startId += 32;
		}
		// Resize and allocate
		Array.Resize(ref allocatedIdsArray, allocatedIdsArray.Length * 2);
		// The first word of the added half gets its top bit set for the id being returned, which
		// is 32 + 32 × the old length.
		allocatedIdsArray[allocatedIdsArray.Length / 2] = Int32.MinValue;
		return startId;
	}

	public static void FreeId(int id)
	{
		if(id < 0)
		{
			Debug.LogError("Invalid id " + id);
			return;
		}
		if(id < 32)
		{
			allocatedIds &= ~(1 << (31 - id));
			return;
		}
		if(allocatedIdsArray == null)
		{
			Debug.LogError("Id " + id + " was not allocated");
			return;
		}
		id -= 32;
		var arrrayId = id / 32;
		if(arrrayId >= allocatedIdsArray.Length)
		{
			Debug.LogError("Id " + id + " was not allocated");
			return;
		}
		var bitId = id - (arrrayId * 32);
		allocatedIdsArray[arrrayId] &= ~(1 << (31 - bitId));
	}
}
}
