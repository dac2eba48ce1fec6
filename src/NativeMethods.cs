/*
 * Declares the entry points of the native netObjMdbExt library for .NET interop. Each request
 * function takes the NetObjMdbExt handle from NetObjMdbExtOpen, sends one Modbus function with its
 * fields and returns a uint status. The answer is then fetched separately with GetResponse.
 * Connection-level calls such as closing, error queries, unit selection and the receive timeout
 * take the NetObject handle instead.
 */
using System.Runtime.InteropServices;

namespace MnetObjMdbExt
{
	// Opaque handles of the native library; a native NetObjMdbExt begins with its NetObject.
	public struct NetObject
	{
	}

	public struct NetObjMdbExt
	{
	}

	/// <summary>
	/// The pointer parameters make the class unsafe, so the project must allow unsafe code, and
	/// internal keeps these raw calls inside this assembly.
	/// </summary>
	internal static unsafe class NativeMethods
	{
		[DllImport("netObjMdbExt")] public static extern NetObjMdbExt* NetObjMdbExtOpen(string IpAddress, int Port);
		/// <summary>
		/// A byte array is blittable, so it is pinned and passed as a pointer, and the native side
		/// writes the response payload straight into the caller's buffer, which must be large
		/// enough to hold it.
		/// </summary>
		[DllImport("netObjMdbExt")] public static extern uint GetResponse(NetObjMdbExt* pNetObject, out byte CodeResponse, byte[] ResponseData);
		[DllImport("netObjMdbExt")] public static extern uint NetObjectClose(NetObject* pNetObject);
		[DllImport("netObjMdbExt")] public static extern uint NetObjectGetLastError(NetObject* pNetObject);
		[DllImport("netObjMdbExt")] public static extern int NetObjectGetModbusSlave(NetObject* pNetObject);
		[DllImport("netObjMdbExt")] public static extern void NetObjectSetModbusSlave(NetObject* pNetObject, int mbs);
		[DllImport("netObjMdbExt")] public static extern uint NetObjectSetReceiveTimeout(NetObject* pNetObject, int TimeOut);
		[DllImport("netObjMdbExt")] public static extern uint Diagnostics(NetObjMdbExt* pNetObject, ushort SubFct, ushort Data);
		[DllImport("netObjMdbExt")] public static extern uint ReadCoils(NetObjMdbExt* pNetObject, ushort StartingAddress, ushort Quantity);
		[DllImport("netObjMdbExt")] public static extern uint ReadDiscreteInputs(NetObjMdbExt* pNetObject, ushort StartingAddress, ushort Quantity);
		[DllImport("netObjMdbExt")] public static extern uint ReadHoldingRegisters(NetObjMdbExt* pNetObject, ushort StartingAddress, ushort Quantity);
		[DllImport("netObjMdbExt")] public static extern uint ReadInputRegisters(NetObjMdbExt* pNetObject, ushort StartingAddress, ushort Quantity);
		/// <summary>
		/// Modbus switches a coil on with 0xFF00 and off with 0x0000, which is why the value is a
		/// full ushort.
		/// </summary>
		[DllImport("netObjMdbExt")] public static extern uint WriteSingleCoil(NetObjMdbExt* pNetObject, ushort CoilAddress, ushort CoilValue);
		[DllImport("netObjMdbExt")] public static extern uint WriteSingleRegister(NetObjMdbExt* pNetObject, ushort RegisterAddress, ushort RegisterValue);
		[DllImport("netObjMdbExt")] public static extern uint ReadExceptionStatus(NetObjMdbExt* pNetObject);
		[DllImport("netObjMdbExt")] public static extern uint GetCommEventCounter(NetObjMdbExt* pNetObject);
		[DllImport("netObjMdbExt")] public static extern uint WriteMaskRegister(NetObjMdbExt* pNetObject, ushort RegisterAddress, ushort AndMask, ushort OrMask);
		[DllImport("netObjMdbExt")] public static extern uint ReadDeviceIdentification(NetObjMdbExt* pNetObject, byte ReadDeviceIdCode, byte ObjectId);
	}
}
