/*
 * Checks the _Rsp decoders of function codes that the device tests never request. It builds
 * response buffers by hand and compares the decoded fields with the values those bytes spell out.
 */
using MnetObjMdbExt;
using Xunit;

public class DecoderTests
{
	// Responses that no _Req method sends, in the native layer's layout: each 16-bit field low byte first.
	static ModbusResponseAPDU Apdu(params byte[] data)
	{
		ModbusResponseAPDU apdu = new ModbusResponseAPDU();
		data.CopyTo(apdu.ResponseData, 0);
		return apdu;
	}

	[Fact]
	public void DecodesResponsesBuiltByHand()
	{
		WriteMultipleCoils_Rsp coils = new WriteMultipleCoils_Rsp(Apdu(0x13, 0x01, 0x0A, 0x00));
		Assert.Equal(0x0113, coils.StartingAddress);
		Assert.Equal(10, coils.QuantityOfCoils);

		WriteMultipleRegisters_Rsp regs = new WriteMultipleRegisters_Rsp(Apdu(0x01, 0x02, 0x02, 0x00));
		Assert.Equal(0x0201, regs.StartingAddress);
		Assert.Equal(2, regs.QuantityOfRegisters);

		// The leading 4 is the byte count, so two registers follow: FE 00 reads as 0x00FE and CD
		// AB as 0xABCD.
		ReadWriteMultipleRegisters_Rsp rw = new ReadWriteMultipleRegisters_Rsp(Apdu(4, 0xFE, 0x00, 0xCD, 0xAB));
		Assert.Equal(new ushort[] { 0x00FE, 0xABCD }, rw.ReadRegistersValue);

		// two sub-records: length 5 (reference 6, two registers) and length 3 (reference 6, one register)
		ReadFileRecord_Rsp read = new ReadFileRecord_Rsp(Apdu(10, 5, 6, 0x0D, 0x0C, 0x40, 0x00, 3, 6, 0x33, 0x00));
		// FileRecord has more slots than the two sub-records sent, and the unused third slot stays
		// null.
		Assert.Null(read.FileRecord[2]);
		Assert.Equal(new ushort[] { 0x0C0D, 0x0040 }, read.FileRecord[0].RecordData);
		Assert.Equal(3, read.FileRecord[1].RecordLength);
		Assert.Equal(new ushort[] { 0x0033 }, read.FileRecord[1].RecordData);

		// The leading 11 is the byte count: reference byte 6, then file number 4, record number 7
		// and length 2 as 16-bit fields, then two data registers, so 1 + 6 + 4 = 11.
		WriteFileRecord_Rsp write = new WriteFileRecord_Rsp(Apdu(11, 6, 0x04, 0x00, 0x07, 0x00, 0x02, 0x00, 0xAF, 0x06, 0x10, 0x00));
		WriteFileRecData rec = write.FileRecord[0];
		Assert.Equal(new ushort[] { 6, 4, 7, 2 }, new ushort[] { rec.RecordReference, rec.FileNumber, rec.RecordNumber, rec.RecordDataLength });
		Assert.Equal(new ushort[] { 0x06AF, 0x0010 }, rec.RecordData);

		ReadDeviceIdentException_Rsp ident = new ReadDeviceIdentException_Rsp(Apdu(0x0E, 0x03));
		Assert.Equal(0x0E, ident.MEI_Type);
		Assert.Equal(3, ident.ExceptionCode);
	}
}
