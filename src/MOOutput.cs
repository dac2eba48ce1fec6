/*
 * Decodes Modbus response payloads and wraps a native Modbus client handle. The constructor of
 * netObjMdbExt opens the handle, and every later call passes it on to NativeMethods. A caller
 * sends a request through one of the *_Req methods, then calls GetResponse to fill a
 * ModbusResponseAPDU with the response code and data bytes. That APDU is then handed to the
 * matching *_Rsp class, whose constructor decodes ResponseData into fields. Each constructor
 * indexes from ResponseData[0], so the data buffer holds only the bytes that follow the code.
 */
namespace MnetObjMdbExt
{
	/// <summary>
	/// Holds a function code and a fixed 251-byte data buffer; nothing shown here fills or sends
	/// it.
	/// </summary>
	public class ModbusRequestAPDU
	{
		public byte CodeFunction;
		public byte[] RequestData;

		public ModbusRequestAPDU()
		{
			this.RequestData = new byte[251];
		}
	}

	/// <summary>
	/// Filled by netObjMdbExt.GetResponse: CodeResponse arrives through an out parameter, and the
	/// bytes are written into the existing ResponseData array.
	/// </summary>
	public class ModbusResponseAPDU
	{
		public byte CodeResponse;
		public byte[] ResponseData;

		public ModbusResponseAPDU()
		{
			// Allocated up front because GetResponse passes this same array to the native call
			// rather than receiving a new one, so it must exist before that call.
			this.ResponseData = new byte[251];
		}
	}

	public class ReadDeviceIdentException_Rsp
	{
		public byte MEI_Type;
		public byte ExceptionCode;

		/// <summary>
		/// Reads exactly two bytes: the MEI type at index 0 and the exception code at index 1.
		/// </summary>
		public ReadDeviceIdentException_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.MEI_Type = RespApdu.ResponseData[0];
			this.ExceptionCode = RespApdu.ResponseData[1];
		}
	}

	public class ReadCoils_Rsp
	{
		public byte ByteCount;
		public byte[] CoilStatus;

		/// <summary>
		/// Layout is a byte count followed by that many packed status bytes, which are copied as-is
		/// without being split into single bits; a count of 0 gives an empty array.
		/// </summary>
		public ReadCoils_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.ByteCount = RespApdu.ResponseData[0];
			this.CoilStatus = new byte[ByteCount];

			for(int i = 0;i < ByteCount;i++)
				this.CoilStatus[i] = RespApdu.ResponseData[i + 1];
		}
	}

	public class DeviceObject
	{
		public byte ObjectId;
		public byte ObjectLength;
		public byte[] ObjectData;

		/// <summary>
		/// Copies ObjLen bytes from Data starting at offset Ind, so Data must hold at least Ind +
		/// ObjLen bytes; ObjLen 0 gives an empty ObjectData.
		/// </summary>
		public DeviceObject(byte ObjID, byte ObjLen, byte[] Data, ushort Ind)
		{
			this.ObjectId = ObjID;
			this.ObjectLength = ObjLen;
			this.ObjectData = new byte[ObjLen];
			for(int i = 0;i < ObjLen;i++)
				this.ObjectData[i] = Data[i + Ind];
		}
	}

	public class ReadDeviceIdent_Rsp
	{
		public byte MEI_Type;
		public byte ReadDevIdCode;
		public byte ConformityLevel;
		public byte MoreFollows;
		public byte NextObjectId;
		public byte NumberOfObject;
		public DeviceObject[] Obj;

		/// <summary>
		/// Six header bytes (indexes 0–5) come first, then NumberOfObject objects, each laid out as
		/// id, length and that many data bytes.
		/// </summary>
		public ReadDeviceIdent_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.MEI_Type = RespApdu.ResponseData[0];
			this.ReadDevIdCode = RespApdu.ResponseData[1];
			this.ConformityLevel = RespApdu.ResponseData[2];
			this.MoreFollows = RespApdu.ResponseData[3];
			this.NextObjectId = RespApdu.ResponseData[4];
			this.NumberOfObject = RespApdu.ResponseData[5];
			this.Obj = new DeviceObject[NumberOfObject];
			int tmp = 6;
			for(int i = 0;i < NumberOfObject;i++)
			{
				// The data of each object starts two bytes past its header, just after its id and
				// length bytes.
				this.Obj[i] = new DeviceObject(RespApdu.ResponseData[tmp], RespApdu.ResponseData[tmp + 1], RespApdu.ResponseData, (ushort)(tmp + 2));
				// Steps past this object's id, length and data; for example, an object at tmp=6
				// with length 5 has data at 8–12, and the next object starts at 13.
				tmp += RespApdu.ResponseData[tmp + 1] + 2;
			}
		}
	}

	public class ModbusException_Rsp
	{
		public byte ExceptionCode;

		public ModbusException_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.ExceptionCode = RespApdu.ResponseData[0];
		}
	}

	public class ReadDiscreteInputs_Rsp
	{
		public byte ByteCount;
		public byte[] InputStatus;

		/// <summary>
		/// Same layout as ReadCoils_Rsp: a byte count, then packed input bytes copied unchanged.
		/// </summary>
		public ReadDiscreteInputs_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.ByteCount = RespApdu.ResponseData[0];
			this.InputStatus = new byte[ByteCount];

			for(int i = 0;i < ByteCount;i++)
				this.InputStatus[i] = RespApdu.ResponseData[i + 1];
		}
	}

	public class ReadHoldingRegisters_Rsp
	{
		public byte ByteCount;
		public ushort[] RegisterValue;

		/// <summary>
		/// Turns ByteCount bytes into ByteCount/2 16-bit values starting at index 1; with an odd
		/// count the last byte is not read.
		/// </summary>
		public ReadHoldingRegisters_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.ByteCount = RespApdu.ResponseData[0];
			this.RegisterValue = new ushort[ByteCount / 2];

			ushort ind = 1;
			for(int i = 0;i < ByteCount / 2;i++)
			{
				// The lower-indexed byte is the low byte; for example, bytes 0x34, 0x12 give
				// 0x1234.
				this.RegisterValue[i] = (ushort)(RespApdu.ResponseData[ind] + RespApdu.ResponseData[ind + 1] * 256);
				ind += 2;
			}
		}
	}

	public class ReadInputRegisters_Rsp
	{
		public byte ByteCount;
		public ushort[] RegisterValue;

		/// <summary>
		/// Same layout and byte order as ReadHoldingRegisters_Rsp.
		/// </summary>
		public ReadInputRegisters_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.ByteCount = RespApdu.ResponseData[0];
			this.RegisterValue = new ushort[ByteCount / 2];

			ushort ind = 1;
			for(int i = 0;i < ByteCount / 2;i++)
			{
				this.RegisterValue[i] = (ushort)(RespApdu.ResponseData[ind] + RespApdu.ResponseData[ind + 1] * 256);
				ind += 2;
			}
		}
	}

	public class WriteSingleCoil_Rsp
	{
		public ushort CoilAddress;
		public ushort CoilValue;

		/// <summary>
		/// Reads two 16-bit values from bytes 0–3, with the lower-indexed byte of each pair as the
		/// low byte; for example, 0x05, 0x00, 0x00, 0xFF give address 5 and value 0xFF00.
		/// </summary>
		public WriteSingleCoil_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.CoilAddress = (ushort)(RespApdu.ResponseData[1] * 256 + RespApdu.ResponseData[0]);
			this.CoilValue = (ushort)(RespApdu.ResponseData[3] * 256 + RespApdu.ResponseData[2]);
		}
	}

	public class WriteSingleRegister_Rsp
	{
		public ushort RegisterAddress;
		public ushort RegisterValue;

		/// <summary>
		/// Same four-byte, low-byte-first decoding as WriteSingleCoil_Rsp.
		/// </summary>
		public WriteSingleRegister_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.RegisterAddress = (ushort)(RespApdu.ResponseData[1] * 256 + RespApdu.ResponseData[0]);
			this.RegisterValue = (ushort)(RespApdu.ResponseData[3] * 256 + RespApdu.ResponseData[2]);
		}
	}

	public class ReadExceptionStatus_Rsp
	{
		public byte ExceptionStatus;

		public ReadExceptionStatus_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.ExceptionStatus = RespApdu.ResponseData[0];
		}
	}

	public class WriteMultipleCoils_Rsp
	{
		public ushort StartingAddress;
		public ushort QuantityOfCoils;

		/// <summary>
		/// Starting address from bytes 0–1 and quantity from bytes 2–3, each low byte first.
		/// </summary>
		public WriteMultipleCoils_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.StartingAddress = (ushort)(RespApdu.ResponseData[1] * 256 + RespApdu.ResponseData[0]);
			this.QuantityOfCoils = (ushort)(RespApdu.ResponseData[3] * 256 + RespApdu.ResponseData[2]);
		}
	}

	public class WriteMultipleRegisters_Rsp
	{
		public ushort StartingAddress;
		public ushort QuantityOfRegisters;

		public WriteMultipleRegisters_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.StartingAddress = (ushort)(RespApdu.ResponseData[1] * 256 + RespApdu.ResponseData[0]);
			this.QuantityOfRegisters = (ushort)(RespApdu.ResponseData[3] * 256 + RespApdu.ResponseData[2]);
		}
	}

	public class Diagnostics_Rsp
	{
		public ushort Subfunction;
		public ushort Data;

		/// <summary>
		/// Subfunction from bytes 0–1 and data from bytes 2–3, each low byte first.
		/// </summary>
		public Diagnostics_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.Subfunction = (ushort)(RespApdu.ResponseData[1] * 256 + RespApdu.ResponseData[0]);
			this.Data = (ushort)(RespApdu.ResponseData[3] * 256 + RespApdu.ResponseData[2]);
		}
	}

	public class GetComEventCounter_Rsp
	{
		public ushort Status;
		public ushort EventCount;

		public GetComEventCounter_Rsp(ModbusResponseAPDU RespApdu)
		{
			// Status from bytes 0–1 and event count from bytes 2–3, each low byte first.
			this.Status = (ushort)(RespApdu.ResponseData[1] * 256 + RespApdu.ResponseData[0]);
			this.EventCount = (ushort)(RespApdu.ResponseData[3] * 256 + RespApdu.ResponseData[2]);
		}
	}

	public class ReadFileRecordDesc
	{
		public byte RecordReference;
		public ushort FileNumber;
		public ushort RecordNumber;
		public ushort RecordDataLength;

		/// <summary>
		/// Only stores the four values passed in; nothing is decoded here.
		/// </summary>
		public ReadFileRecordDesc(byte rcRef, ushort Fnb, ushort Rnb, ushort rcDLen)
		{
			this.RecordReference = rcRef;
			this.FileNumber = Fnb;
			this.RecordNumber = Rnb;
			this.RecordDataLength = rcDLen;
		}

	}

	/// <summary>
	/// One record filled field by field by ReadFileRecord_Rsp.
	/// </summary>
	public class ReadFileRecData
	{
		public byte RecordLength;
		public byte RecordReference;
		public ushort[] RecordData;

		public ReadFileRecData()
		{
		}
	}

	public class ReadFileRecord_Rsp
	{
		public byte RspDataLength;
		public ReadFileRecData[] FileRecord;

		/// <summary>
		/// Byte 0 is the total length; the records follow from index 1, each laid out as a length
		/// byte, a reference byte and 16-bit words.
		/// </summary>
		public ReadFileRecord_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.RspDataLength = RespApdu.ResponseData[0];

			ushort tmp = 1;
			ushort rfr = 0;
			// The array is sized by the byte count, which exceeds the number of records, so the
			// slots after the last decoded record stay null and the true count is not stored.
			this.FileRecord = new ReadFileRecData[RspDataLength];
			// The loop ends once the read offset reaches RspDataLength.
			while(tmp < RspDataLength)
			{
				FileRecord[rfr] = new ReadFileRecData();
				FileRecord[rfr].RecordLength = RespApdu.ResponseData[tmp];
				FileRecord[rfr].RecordReference = RespApdu.ResponseData[tmp + 1];
				ushort i, j;
				// The length byte counts the reference byte too, so the word count is (length − 1)
				// / 2; for example, a length of 5 gives 2 words.
				ushort RecordLength2 = (ushort)((FileRecord[rfr].RecordLength - 1) / 2);
				FileRecord[rfr].RecordData = new ushort[RecordLength2];
				tmp += 2;
				j = 0;
				for(i = 0;i < RecordLength2;i++)
				{
					FileRecord[rfr].RecordData[i] = (ushort)(RespApdu.ResponseData[tmp + j + 1] * 256 + RespApdu.ResponseData[tmp + j]);
					j += 2;
				}
				// After the two header bytes, the offset moves past the words just read (i*2
				// bytes), which puts it on the next record's length byte.
				tmp += (ushort)(i * 2);
				rfr++;
			}
		}
	}

	public class WriteFileRecData
	{
		public byte RecordReference;
		public ushort FileNumber;
		public ushort RecordNumber;
		public ushort RecordDataLength;
		public ushort[] RecordData;

		public WriteFileRecData()
		{
		}
	}

	public class WriteFileRecord_Rsp
	{
		public byte RspDataLength;
		public WriteFileRecData[] FileRecord;

		/// <summary>
		/// Same outer layout as ReadFileRecord_Rsp, but each record here has a 7-byte header:
		/// reference (1 byte), file number (2), record number (2) and data length (2), each 16-bit
		/// field low byte first.
		/// </summary>
		public WriteFileRecord_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.RspDataLength = RespApdu.ResponseData[0];

			ushort tmp = 1;
			ushort rfr = 0;
			this.FileRecord = new WriteFileRecData[RspDataLength];
			while(tmp < RspDataLength)
			{
				ushort i, j;
				// The length in the header counts 16-bit words, so the record takes 2 ×
				// RecordDataLgth bytes after the header.
				ushort RecordDataLgth = (ushort)(RespApdu.ResponseData[tmp + 6] * 256 + RespApdu.ResponseData[tmp + 5]);
				FileRecord[rfr] = new WriteFileRecData();
				FileRecord[rfr].RecordReference = RespApdu.ResponseData[tmp];
				FileRecord[rfr].FileNumber = (ushort)(RespApdu.ResponseData[tmp + 2] * 256 + RespApdu.ResponseData[tmp + 1]);
				FileRecord[rfr].RecordNumber = (ushort)(RespApdu.ResponseData[tmp + 4] * 256 + RespApdu.ResponseData[tmp + 3]);
				FileRecord[rfr].RecordDataLength = (ushort)(RespApdu.ResponseData[tmp + 6] * 256 + RespApdu.ResponseData[tmp + 5]);
				FileRecord[rfr].RecordData = new ushort[RecordDataLgth];
				// Moves past the 7-byte header onto the first data word.
				tmp += 7;
				j = 0;
				for(i = 0;i < RecordDataLgth;i++)
				{
					FileRecord[rfr].RecordData[i] = (ushort)(RespApdu.ResponseData[tmp + j + 1] * 256 + RespApdu.ResponseData[tmp + j]);
					j += 2;
				}
				// Moves past the data words, which puts the offset on the next record's reference
				// byte.
				tmp += (ushort)(i * 2);
				rfr++;
			}
		}
	}

	public class WriteMaskRegister_Rsp
	{
		public ushort RegisterAddress;
		public ushort AndMask;
		public ushort OrMask;

		public WriteMaskRegister_Rsp(ModbusResponseAPDU RespApdu)
		{
			// Decodes three 16-bit values from bytes 0–5, each low byte first.
			this.RegisterAddress = (ushort)(RespApdu.ResponseData[1] * 256 + RespApdu.ResponseData[0]);
			this.AndMask = (ushort)(RespApdu.ResponseData[3] * 256 + RespApdu.ResponseData[2]);
			this.OrMask = (ushort)(RespApdu.ResponseData[5] * 256 + RespApdu.ResponseData[4]);
		}
	}

	public class ReadWriteMultipleRegisters_Rsp
	{
		public byte ByteCount;
		public ushort[] ReadRegistersValue;

		public ReadWriteMultipleRegisters_Rsp(ModbusResponseAPDU RespApdu)
		{
			this.ByteCount = RespApdu.ResponseData[0];
			// Same count-to-word conversion as ReadHoldingRegisters_Rsp; the expression is written
			// high*256+low, but the byte order is the same: lower index is the low byte.
			this.ReadRegistersValue = new ushort[ByteCount / 2];

			ushort ind = 1;
			for(int i = 0;i < ByteCount / 2;i++)
			{
				this.ReadRegistersValue[i] = (ushort)(RespApdu.ResponseData[ind + 1] * 256 + RespApdu.ResponseData[ind]);
				ind += 2;
			}
		}
	}

	/// <summary>
	/// Holds a single native handle opened in the constructor; each method forwards that handle to
	/// one NativeMethods call and returns its result unchanged.
	/// </summary>
	public class netObjMdbExt
	{
		/// <summary>
		/// Status codes numbered 0 to 10 by the static constructor; they are mutable static fields,
		/// not constants.
		/// </summary>
		public static uint NETOBJECT_SUCCESS;
		public static uint NETOBJECT_ERROR;
		public static uint NETOBJECT_PENDING;
		public static uint NETOBJECT_TIMEOUT;
		public static uint NETOBJECT_NO_CONNECTION_ERROR;
		public static uint NETOBJECT_CONNECTION_ERROR;
		public static uint NETOBJECT_INCORRECT_PARAMETER;
		public static uint NETOBJECT_MAX_RETRY;
		public static uint NETOBJECT_INVALID_FRAME;
		public static uint NETOBJECT_MODBUS_EXCEPTION;
		public static uint NETOBJECT_CONNECTION_RESETED;

		static netObjMdbExt()
		{
			NETOBJECT_SUCCESS = 0;
			NETOBJECT_ERROR = 1;
			NETOBJECT_PENDING = 2;
			NETOBJECT_TIMEOUT = 3;
			NETOBJECT_NO_CONNECTION_ERROR = 4;
			NETOBJECT_CONNECTION_ERROR = 5;
			NETOBJECT_INCORRECT_PARAMETER = 6;
			NETOBJECT_MAX_RETRY = 7;
			NETOBJECT_INVALID_FRAME = 8;
			NETOBJECT_MODBUS_EXCEPTION = 9;
			NETOBJECT_CONNECTION_RESETED = 10;
		}

		/// <summary>
		/// Native object handle; the generic calls cast it to NetObject*, while the Modbus-specific
		/// calls pass it as NetObjMdbExt*.
		/// </summary>
		private unsafe NetObjMdbExt* pMyNetObject;

		public unsafe netObjMdbExt(string IpAddress, int Port)
		{
			// The constructor does not check the returned handle, so later calls use whatever
			// value the native open call returned.
			pMyNetObject = NativeMethods.NetObjMdbExtOpen(IpAddress, Port);
		}

		public unsafe uint GetResponse(ModbusResponseAPDU RespApdu)
		{
			// The native call writes the response code into CodeResponse and the data into the
			// caller's existing ResponseData array.
			return NativeMethods.GetResponse(pMyNetObject, out RespApdu.CodeResponse, RespApdu.ResponseData);
		}

		public unsafe uint Close()
		{
			// Close takes the handle as a NetObject*.
			return NativeMethods.NetObjectClose((NetObject*)pMyNetObject);
		}

		public unsafe uint GetLastError()
		{
			return NativeMethods.NetObjectGetLastError((NetObject*)pMyNetObject);
		}

		public unsafe int GetModbusSlave()
		{
			return NativeMethods.NetObjectGetModbusSlave((NetObject*)pMyNetObject);
		}

		public unsafe void SetModbusSlave(int mbs)
		{
			NativeMethods.NetObjectSetModbusSlave((NetObject*)pMyNetObject,mbs);
		}

		public unsafe uint SetReceiveTimeout(int TimeOut)
		{
			return NativeMethods.NetObjectSetReceiveTimeout((NetObject*)pMyNetObject,TimeOut);
		}

		/// <summary>
		/// The request methods only send a request and return a status; the reply is fetched
		/// separately through GetResponse.
		/// </summary>
		public unsafe uint Diagnostics_Req(ushort SubFct, ushort Data)
		{
			return NativeMethods.Diagnostics(pMyNetObject, SubFct, Data);
		}

		public unsafe uint ReadCoils_Req(ushort StartingAddress, ushort Quantity)
		{
			return NativeMethods.ReadCoils(pMyNetObject, StartingAddress, Quantity);
		}

		public unsafe uint ReadDiscreteInputs_Req(ushort StartingAddress, ushort Quantity)
		{
			return NativeMethods.ReadDiscreteInputs(pMyNetObject, StartingAddress, Quantity);
		}

		public unsafe uint ReadHoldingRegisters_Req(ushort StartingAddress, ushort Quantity)
		{
			return NativeMethods.ReadHoldingRegisters(pMyNetObject, StartingAddress, Quantity);
		}

		public unsafe uint ReadInputRegisters_Req(ushort StartingAddress, ushort Quantity)
		{
			return NativeMethods.ReadInputRegisters(pMyNetObject, StartingAddress, Quantity);
		}

		public unsafe uint WriteSingleCoil_Req(ushort CoilAddress, ushort CoilValue)
		{
			return NativeMethods.WriteSingleCoil(pMyNetObject, CoilAddress, CoilValue);
		}

		public unsafe uint WriteSingleRegister_Req(ushort RegisterAddress, ushort RegisterValue)
		{
			return NativeMethods.WriteSingleRegister(pMyNetObject, RegisterAddress, RegisterValue);
		}

		public unsafe uint ReadExceptionStatus_Req()
		{
			return NativeMethods.ReadExceptionStatus(pMyNetObject);
		}

		public unsafe uint GetCommEventCounter_Req()
		{
			return NativeMethods.GetCommEventCounter(pMyNetObject);
		}

		public unsafe uint WriteMaskRegister_Req(ushort RegisterAddress,ushort AndMask, ushort OrMask)
		{
			return NativeMethods.WriteMaskRegister(pMyNetObject, RegisterAddress, AndMask, OrMask);
		}


		/// <summary>
		/// Its reply is decoded by ReadDeviceIdent_Rsp, or by ReadDeviceIdentException_Rsp when the
		/// response is an exception.
		/// </summary>
		public unsafe uint ReadDeviceIdentification_Req(byte ReadDeviceIdCode, byte ObjectId)
		{
			return NativeMethods.ReadDeviceIdentification(pMyNetObject, ReadDeviceIdCode, ObjectId);
		}
	}
}
