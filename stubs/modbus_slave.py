# Stand-in Modbus device (slave) on Debian's python3-pymodbus; run with /usr/bin/python3.
#   modbus_slave.py tcp PORT VALUES | modbus_slave.py rtu SERIAL_PATH VALUES
# VALUES is JSON by slave address: {"1": {"co": [1, 0], "di": [], "hr": [100, 200], "ir": []}},
# each list from address 0; the blocks keep what a master writes.
import json
import sys

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.framer.rtu_framer import ModbusRtuFramer
from pymodbus.server import StartSerialServer, StartTcpServer


def block(values):
    return ModbusSequentialDataBlock(0, values + [0] * (200 - len(values)))


mode, where, values = sys.argv[1], sys.argv[2], json.loads(sys.argv[3])
slaves = {int(unit): ModbusSlaveContext(zero_mode=True, **{kind: block(data.get(kind, [])) for kind in ("co", "di", "hr", "ir")})
          for unit, data in values.items()}
context = ModbusServerContext(slaves=slaves, single=False)
if mode == "tcp":
    # a device that restarts takes its port again at once
    StartTcpServer(context=context, address=("127.0.0.1", int(where)), allow_reuse_address=True)
else:
    StartSerialServer(context=context, framer=ModbusRtuFramer, port=where, baudrate=115200)
