#!/usr/bin/env python3
# Stand-in for the profiler's sending side: sends the commands of a .commands.hr file (the byte
# arrays on its '┌' lines) to the agent, one datagram per command over UDP, or as one stream of
# length-prefixed commands over TCP.
# Usage: stubs/send-commands.py FILE udp|tcp PORT [HOST]   (HOST defaults to 127.0.0.1)
import json, socket, sys

path, proto, port = sys.argv[1], sys.argv[2], int(sys.argv[3])
host = sys.argv[4] if len(sys.argv) > 4 else "127.0.0.1"
commands = [bytes(json.loads(line[1:])) for line in open(path, encoding="utf-8") if line.startswith("┌")]
if proto == "udp":
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as s:
        for command in commands:
            s.sendto(command, (host, port))
else:
    with socket.create_connection((host, port)) as s:
        s.sendall(b"".join(commands))
print(f"sent {len(commands)} commands over {proto} to {host}:{port}")
