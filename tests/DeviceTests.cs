/*
 * Runs each request wrapper of netObjMdbExt against a Python device process over loopback TCP and
 * checks the decoded answers. DeviceFixture starts the script once for the class and waits until
 * its port accepts connections. xUnit builds a new DeviceTests for each test, so every test opens
 * its own connection and closes it in Dispose. A test sends a request, fetches the answer into the
 * shared rsp and wraps it in the matching _Rsp decoder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MnetObjMdbExt;
using Xunit;

// Starts the device stand-in stubs/device.py on a free loopback port for the tests, and ends it afterwards.
public class DeviceFixture : IDisposable
{
	/// <summary>
	/// FreePort asks the OS for a loopback port by binding port 0, then releases it so the script
	/// can bind it.
	/// </summary>
	public readonly int Port = FreePort();
	readonly Process device;

	public DeviceFixture()
	{
		string script = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/device.py");
		device = Process.Start("/usr/bin/python3", script + " " + Port);
		// Polls until the script listens: each refused connect waits 100 ms, so startup may take
		// about ten seconds before the exception below.
		for(int i = 0;i < 100;i++)
		{
			try { new TcpClient("127.0.0.1", Port).Dispose(); return; }
			catch(SocketException) { Thread.Sleep(100); }
		}
		throw new Exception("stubs/device.py did not start");
	}

	public static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	public void Dispose()
	{
		device.Kill();
		device.WaitForExit();
	}
}

public class DeviceTests : IClassFixture<DeviceFixture>, IDisposable
{
	readonly netObjMdbExt device;
	readonly ModbusResponseAPDU rsp = new ModbusResponseAPDU();

	public DeviceTests(DeviceFixture fixture)
	{
		device = new netObjMdbExt("127.0.0.1", fixture.Port);
	}

	public void Dispose()
	{
		device.Close();
	}

	// The answer to a request that succeeded, as GetResponse hands it on.
	ModbusResponseAPDU Answer(uint status, byte code)
	{
		Assert.Equal(netObjMdbExt.NETOBJECT_SUCCESS, status);
		Assert.Equal(netObjMdbExt.NETOBJECT_SUCCESS, device.GetResponse(rsp));
		Assert.Equal(code, rsp.CodeResponse);
		return rsp;
	}

	[Fact]
	public void ReadsCoilsAfterWriteSingleCoil()
	{
		WriteSingleCoil_Rsp write = new WriteSingleCoil_Rsp(Answer(device.WriteSingleCoil_Req(3, 0xFF00), 5));
		Assert.Equal(3, write.CoilAddress);
		Assert.Equal(0xFF00, write.CoilValue);
		ReadCoils_Rsp read = new ReadCoils_Rsp(Answer(device.ReadCoils_Req(0, 8), 1));
		// Eight coils fit in one byte, and only coil 3 is on, which gives bit 3, or 0x08.
		Assert.Equal(new byte[] { 0x08 }, read.CoilStatus);
	}

	[Fact]
	public void ReadsDiscreteInputs()
	{
		ReadDiscreteInputs_Rsp read = new ReadDiscreteInputs_Rsp(Answer(device.ReadDiscreteInputs_Req(0, 10), 2));
		// Ten inputs pack into two bytes with the lowest input in bit 0, so the second byte holds
		// only inputs 8 and 9.
		Assert.Equal(new byte[] { 0x0D, 0x01 }, read.InputStatus);
	}

	[Fact]
	public void ReadsHoldingRegistersAfterWriteSingleRegister()
	{
		WriteSingleRegister_Rsp write = new WriteSingleRegister_Rsp(Answer(device.WriteSingleRegister_Req(5, 0x1234), 6));
		Assert.Equal(5, write.RegisterAddress);
		Assert.Equal(0x1234, write.RegisterValue);
		// Unwritten registers read 100 plus their address, so registers 4 to 6 give 104, the
		// written 0x1234, and 106.
		ReadHoldingRegisters_Rsp read = new ReadHoldingRegisters_Rsp(Answer(device.ReadHoldingRegisters_Req(4, 3), 3));
		Assert.Equal(new ushort[] { 104, 0x1234, 106 }, read.RegisterValue);
	}

	[Fact]
	public void ReadsInputRegisters()
	{
		ReadInputRegisters_Rsp read = new ReadInputRegisters_Rsp(Answer(device.ReadInputRegisters_Req(1, 2), 4));
		Assert.Equal(new ushort[] { 201, 202 }, read.RegisterValue);
	}

	[Fact]
	public void WritesMaskRegister()
	{
		WriteMaskRegister_Rsp mask = new WriteMaskRegister_Rsp(Answer(device.WriteMaskRegister_Req(9, 0x00F0, 0x0A00), 22));
		Assert.Equal(new ushort[] { 9, 0x00F0, 0x0A00 }, new ushort[] { mask.RegisterAddress, mask.AndMask, mask.OrMask });
		ReadHoldingRegisters_Rsp read = new ReadHoldingRegisters_Rsp(Answer(device.ReadHoldingRegisters_Req(9, 1), 3));
		// Register 9 starts at 109, which is 0x6D; 0x6D AND 0x00F0 is 0x0060, and OR 0x0A00 gives
		// 0x0A60.
		Assert.Equal((109 & 0x00F0) | 0x0A00, read.RegisterValue[0]);
	}

	[Fact]
	public void ReadsExceptionStatus()
	{
		Assert.Equal(0, new ReadExceptionStatus_Rsp(Answer(device.ReadExceptionStatus_Req(), 7)).ExceptionStatus);
	}

	[Fact]
	public void DiagnosticsEchoesItsData()
	{
		Diagnostics_Rsp diag = new Diagnostics_Rsp(Answer(device.Diagnostics_Req(0, 0xA55A), 8));
		Assert.Equal(0, diag.Subfunction);
		Assert.Equal(0xA55A, diag.Data);
	}

	[Fact]
	public void GetsCommEventCounter()
	{
		GetComEventCounter_Rsp counter = new GetComEventCounter_Rsp(Answer(device.GetCommEventCounter_Req(), 11));
		Assert.Equal(0, counter.Status);
		Assert.Equal(0, counter.EventCount);
	}

	[Fact]
	public void ReadsDeviceIdentification()
	{
		ReadDeviceIdent_Rsp ident = new ReadDeviceIdent_Rsp(Answer(device.ReadDeviceIdentification_Req(1, 0), 0x2B));
		Assert.Equal(3, ident.NumberOfObject);
		Assert.Equal("SD-1", Encoding.ASCII.GetString(ident.Obj[1].ObjectData));
		Assert.Equal("1.0", Encoding.ASCII.GetString(ident.Obj[2].ObjectData));
	}

	[Fact]
	public void DeviceExceptionsAreHandedOn()
	{
		// A device exception gives its own request status, yet GetResponse still succeeds; 0x83 is
		// function 3 with bit 0x80 set, and exception code 2 is the Modbus illegal data address.
		Assert.Equal(netObjMdbExt.NETOBJECT_MODBUS_EXCEPTION, device.ReadHoldingRegisters_Req(100, 2));
		Assert.Equal(netObjMdbExt.NETOBJECT_SUCCESS, device.GetResponse(rsp));
		Assert.Equal(0x83, rsp.CodeResponse);
		Assert.Equal(2, new ModbusException_Rsp(rsp).ExceptionCode);

		// Read device ID code 5 lies outside the codes Modbus defines, so the exception answer
		// carries MEI type 0x0E and exception code 3.
		Assert.Equal(netObjMdbExt.NETOBJECT_MODBUS_EXCEPTION, device.ReadDeviceIdentification_Req(5, 0));
		device.GetResponse(rsp);
		ReadDeviceIdentException_Rsp ident = new ReadDeviceIdentException_Rsp(rsp);
		Assert.Equal(0x0E, ident.MEI_Type);
		Assert.Equal(3, ident.ExceptionCode);
	}

	[Fact]
	public void OtherUnitTimesOutAndUnitOneAnswersAgain()
	{
		// The short timeout keeps the unanswered request to unit 7 brief. With no answer stored,
		// GetResponse returns NETOBJECT_ERROR, and the same connection works again once unit 1 is
		// set back.
		device.SetReceiveTimeout(200);
		device.SetModbusSlave(7);
		Assert.Equal(netObjMdbExt.NETOBJECT_TIMEOUT, device.ReadHoldingRegisters_Req(0, 1));
		Assert.Equal(netObjMdbExt.NETOBJECT_ERROR, device.GetResponse(rsp));
		device.SetModbusSlave(1);
		Assert.Equal(1, device.GetModbusSlave());
		Answer(device.ReadHoldingRegisters_Req(0, 1), 3);
	}

	[Fact]
	public void ConnectionErrors()
	{
		// The freshly released port has no listener, so the constructor records CONNECTION_ERROR
		// and later requests report NO_CONNECTION_ERROR.
		netObjMdbExt nowhere = new netObjMdbExt("127.0.0.1", DeviceFixture.FreePort());
		Assert.Equal(netObjMdbExt.NETOBJECT_CONNECTION_ERROR, nowhere.GetLastError());
		Assert.Equal(netObjMdbExt.NETOBJECT_NO_CONNECTION_ERROR, nowhere.ReadCoils_Req(0, 1));

		TcpListener peer = new TcpListener(IPAddress.Loopback, 0);
		peer.Start();
		netObjMdbExt closed = new netObjMdbExt("127.0.0.1", ((IPEndPoint)peer.LocalEndpoint).Port);
		// The peer accepts and closes at once, so the next request finds the connection reset, and
		// GetLastError keeps that status.
		peer.AcceptTcpClient().Close();
		Assert.Equal(netObjMdbExt.NETOBJECT_CONNECTION_RESETED, closed.ReadCoils_Req(0, 1));
		Assert.Equal(netObjMdbExt.NETOBJECT_CONNECTION_RESETED, closed.GetLastError());
		closed.Close();
		peer.Stop();
	}
}
