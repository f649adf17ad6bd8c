#!/usr/bin/env python3
"""Stand-in for SQL Server, so that DorriZa runs where no SQL Server can be had: it speaks the
part of TDS 7.4 that System.Data.SqlClient uses and hands each statement to one SQLite database
that all connections share. Usage: python3 stubs/sqlserver.py PORT [FILE.sql ...]"""
import datetime, re, socketserver, sqlite3, struct, sys, threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
db = sqlite3.connect(":memory:", check_same_thread=False, isolation_level=None)
db.create_function("GETDATE", 0, lambda: datetime.datetime.now().isoformat(" ", "milliseconds"))
lock = threading.Lock()


def to_sqlite(sql):
    """The T-SQL that SQLite reads otherwise: no database part in names, a schema is a database."""
    sql = re.sub(r"\[?\w+\]?\.(\[?\w+\]?\.\[?\w+\]?)", r"\1", sql)
    return re.sub(r"(?im)^\s*CREATE\s+SCHEMA\s+\[?(\w+)\]?", r"ATTACH ':memory:' AS \1", sql)


def run(sql, params):
    with lock:
        try:
            cursor = db.execute(to_sqlite(sql), params)
            rows = cursor.fetchall()
        except sqlite3.Error as error:
            print(f"{sql} {params} -> {error}", file=sys.stderr, flush=True)
            raise
    columns = [d[0] for d in cursor.description or []]
    count = len(rows) if columns else max(cursor.rowcount, 0)
    print(f"{sql} {params} -> {count} rows", file=sys.stderr, flush=True)
    return columns, rows, count


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(kind, status, count):
    return struct.pack("<BHHQ", kind, status, 0, count)


def results(sql, params, done_kind):
    try:
        columns, rows, count = run(sql, params)
    except sqlite3.Error as error:
        message = str(error).encode("utf-16-le")
        body = struct.pack("<iBBH", 50000, 1, 16, len(message) // 2) + message
        return token(0xAA, body + b_varchar("sqlserver.py") + b_varchar("") + struct.pack("<i", 1)) + done(done_kind, 0x02, 0)
    out = b""
    if columns:
        out = b"\x81" + struct.pack("<H", len(columns))
        for name in columns:
            out += struct.pack("<IHBH", 0, 1, 0xE7, 8000) + COLLATION + b_varchar(name)
        for row in rows:
            out += b"\xd1"
            for value in row:
                data = str(value).encode("utf-16-le")
                out += b"\xff\xff" if value is None else struct.pack("<H", len(data)) + data
    return out + done(done_kind, 0x10, count)


def rpc_params(data, pos):
    """The parameters of an sp_executesql call: @stmt, @params, then the values."""
    values = []
    while pos < len(data):
        name = data[pos + 1:pos + 1 + 2 * data[pos]].decode("utf-16-le")
        pos += 1 + 2 * data[pos] + 1
        kind = data[pos]
        if kind == 0xE7:  # NVARCHAR: max length, collation, length, UTF-16LE text
            length = struct.unpack_from("<H", data, pos + 8)[0]
            pos += 10
            value = None if length == 0xFFFF else data[pos:pos + length].decode("utf-16-le")
        elif kind in (0x26, 0x68):  # INTN, BITN: max length, length, little-endian value
            length = data[pos + 2]
            pos += 3
            value = int.from_bytes(data[pos:pos + length], "little", signed=True) if length else None
        else:
            raise ValueError(f"parameter type 0x{kind:02x} is not read by this stand-in")
        values.append((name.lstrip("@"), value))
        pos += 0 if length == 0xFFFF else length
    return values[0][1], dict(values[2:])


class Connection(socketserver.StreamRequestHandler):
    def receive(self):
        data = b""
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            data += self.rfile.read(length - 8)
            if status & 1:
                return kind, data

    def send(self, data):
        for packet, start in enumerate(range(0, max(len(data), 1), 4088)):
            chunk = data[start:start + 4088]
            end = start + 4088 >= len(data)
            self.wfile.write(struct.pack(">BBHHBB", 0x04, end, len(chunk) + 8, 0, (packet + 1) % 256, 0) + chunk)

    def handle(self):
        while True:
            kind, data = self.receive()
            if kind is None:
                return
            if kind == 0x12:  # PRELOGIN: VERSION, ENCRYPTION not supported, INSTOPT, THREADID, MARS off
                options = [(0, bytes([15, 0, 7, 208, 0, 0])), (1, b"\x02"), (2, b"\x00"), (3, b""), (4, b"\x00")]
                head, body = b"", b""
                for option, value in options:
                    head += struct.pack(">BHH", option, 5 * len(options) + 1 + len(body), len(value))
                    body += value
                self.send(head + b"\xff" + body)
            elif kind == 0x10:  # LOGIN7: any login is taken
                offset, length = struct.unpack_from("<HH", data, 68)
                database = data[offset:offset + 2 * length].decode("utf-16-le") or "master"
                self.send(token(0xE3, b"\x01" + b_varchar(database) + b_varchar("master"))
                          + token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
                          + token(0xAD, b"\x01\x74\x00\x00\x04" + b_varchar("sqlserver.py") + b"\x01\x00\x00\x00")
                          + done(0xFD, 0, 0))
            elif kind == 0x01:  # SQL batch
                self.send(results(data[struct.unpack_from("<I", data)[0]:].decode("utf-16-le"), {}, 0xFD))
            elif kind == 0x03:  # RPC: 0xFFFF, proc id 10 (sp_executesql), option flags, parameters
                self.send(results(*rpc_params(data, struct.unpack_from("<I", data)[0] + 6), 0xFE))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    for path in sys.argv[2:]:
        for batch in re.split(r"(?im)^\s*GO\s*$", open(path, encoding="utf-8-sig").read()):
            if batch.strip():
                print(batch.strip(), file=sys.stderr)
                db.executescript(to_sqlite(batch))
    Server(("127.0.0.1", int(sys.argv[1])), Connection).serve_forever()
