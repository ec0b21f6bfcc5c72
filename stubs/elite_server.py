#!/usr/bin/env python3
"""Stand-in for the Elite V3 timing software's TCP port, the data source of SyveVio's LED panel
and serial panels. Not the timing software: it answers EliteClient's commands from a race file
that it reads again at every command, so editing the file moves the race on.

    python3 stubs/elite_server.py stubs/data/race.txt [--port 14000]

Commands, one per CRLF line: "$3" answers the RACE INFORMATION block, "$1" the RESULTS block,
"$8" a PASSING block with the header and only the passing lines this connection hasn't had yet,
or an empty PASSING block (its BEGIN and END lines only) when none is new: EliteClient turns a
READY or STOP flag to GREEN on any passing block that holds a line, the header included.
EliteClient asks "$3" only when it connects, so a race information line that differs from the one
this connection last had is sent before the answer to any command.

The race file has three sections, each a line "[RACE INFORMATION]", "[RESULTS]" or "[PASSING]"
followed by the block's lines, fields separated by ';'. Lines starting with '#' are skipped.
"""
import argparse
import socketserver

SECTIONS = ("RACE INFORMATION", "RESULTS", "PASSING")


def read_race(path):
    sections = {name: [] for name in SECTIONS}
    current = None
    with open(path, encoding="utf-8") as race_file:
        for line in race_file:
            line = line.strip()
            if not line or line.startswith("#"):
                continue
            if line.startswith("[") and line.endswith("]") and line[1:-1] in sections:
                current = line[1:-1]
            elif current:
                sections[current].append(line)
    return sections


def block(name, lines):
    return "".join(f"{line}\r\n" for line in [f"*** {name} BEGIN ***", *lines, f"*** {name} END ***"])


class EliteHandler(socketserver.StreamRequestHandler):
    def handle(self):
        race_line = None
        passings_sent = 0
        for raw in self.rfile:
            command = raw.decode("ascii", "replace").strip()
            if command not in ("$1", "$3", "$8"):
                continue
            race = read_race(self.server.race_path)
            reply = ""
            if command == "$3" or race["RACE INFORMATION"][:1] != race_line:
                race_line = race["RACE INFORMATION"][:1]
                reply += block("RACE INFORMATION", race_line)
            if command == "$1":
                reply += block("RESULTS", race["RESULTS"])
            elif command == "$8":
                header, lines = race["PASSING"][:1], race["PASSING"][1:]
                # A shorter passing list is a new race: its passings are all new.
                if len(lines) < passings_sent:
                    passings_sent = 0
                new_lines = lines[passings_sent:]
                reply += block("PASSING", header + new_lines if new_lines else [])
                passings_sent = len(lines)
            self.wfile.write(reply.encode("utf-8"))


class EliteServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("race_file")
    parser.add_argument("--port", type=int, default=14000)
    args = parser.parse_args()
    with EliteServer(("127.0.0.1", args.port), EliteHandler) as server:
        server.race_path = args.race_file
        print(f"Elite stand-in on 127.0.0.1:{args.port}, race file {args.race_file}", flush=True)
        server.serve_forever()
