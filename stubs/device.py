# Stand-in for the Modbus TCP device, which is not here: a pymodbus 3.0 server on 127.0.0.1 at the port
# given as the argument, serving unit 1 only, with known values and a device identification.
# Run it with /usr/bin/python3 (Debian's python3-pymodbus).
import sys

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.device import ModbusDeviceIdentification
from pymodbus.server import StartTcpServer

store = ModbusSlaveContext(
    co=ModbusSequentialDataBlock(0, [0] * 16),
    di=ModbusSequentialDataBlock(0, [1, 0, 1, 1, 0, 0, 0, 0] * 2),
    hr=ModbusSequentialDataBlock(0, list(range(100, 116))),
    ir=ModbusSequentialDataBlock(0, list(range(200, 216))),
    zero_mode=True,
)
identity = ModbusDeviceIdentification(
    info_name={"VendorName": "Stand-in Devices", "ProductCode": "SD-1", "MajorMinorRevision": "1.0"}
)
StartTcpServer(
    context=ModbusServerContext(slaves={1: store}, single=False),
    identity=identity,
    address=("127.0.0.1", int(sys.argv[1])),
)
