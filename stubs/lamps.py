# Stand-in for the lamp controller (a device), for this machine only: it reads the commands that
# WindowsClient writes to its serial port, here the far end of the pseudo-terminal pair that
# stubs/run makes. Each command ends with "%": "on{61,84}" lights exactly those lamps, "off{}"
# none. It prints each command with the lamps then lit, and answers with a reply ending in ">>".
import os
import re
import sys

device = os.open(sys.argv[1], os.O_RDWR | os.O_NOCTTY)
pending = b""
while True:
    pending += os.read(device, 1024)
    while b"%" in pending:
        command, pending = pending.split(b"%", 1)
        command = command.decode("ascii", "replace").strip()
        match = re.fullmatch(r"(on|off)\{([0-9,]*)\}", command)
        if match is None:
            reply = "error: unknown command " + command
        else:
            lit = [int(lamp) for lamp in match.group(2).split(",") if lamp] if match.group(1) == "on" else []
            reply = "lit{" + ",".join(str(lamp) for lamp in lit) + "}"
        print(command + " -> " + reply, flush=True)
        os.write(device, (reply + ">>").encode("ascii"))
