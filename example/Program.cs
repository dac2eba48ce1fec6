/*
 * Connects to a Modbus device given by address and port on the command line, then reads four
 * holding registers and the basic device identification, prints them and closes the connection.
 */
using System;
using MnetObjMdbExt;

// Usage: dotnet run --project example -- IpAddress Port
netObjMdbExt device = new netObjMdbExt(args[0], int.Parse(args[1]));
// A constructor cannot return a status, so a failed connect shows up only through GetLastError,
// and the program then exits with 1.
if(device.GetLastError() != netObjMdbExt.NETOBJECT_SUCCESS)
{
	Console.WriteLine("Connection failed, error " + device.GetLastError());
	return 1;
}

ModbusResponseAPDU rsp = new ModbusResponseAPDU();
if(device.ReadHoldingRegisters_Req(0, 4) == netObjMdbExt.NETOBJECT_SUCCESS && device.GetResponse(rsp) == netObjMdbExt.NETOBJECT_SUCCESS)
	Console.WriteLine("Holding registers 0-3: " + string.Join(", ", new ReadHoldingRegisters_Rsp(rsp).RegisterValue));

if(device.ReadDeviceIdentification_Req(1, 0) == netObjMdbExt.NETOBJECT_SUCCESS && device.GetResponse(rsp) == netObjMdbExt.NETOBJECT_SUCCESS)
	foreach(DeviceObject obj in new ReadDeviceIdent_Rsp(rsp).Obj)
		Console.WriteLine("Object " + obj.ObjectId + ": " + System.Text.Encoding.ASCII.GetString(obj.ObjectData));

device.Close();
return 0;
