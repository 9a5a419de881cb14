#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, which cannot be had here. Python 3, standard library only.

Listens on 127.0.0.1 at the port given first and speaks enough TDS for Mono's SqlClient: login,
SQL batches and the RPCs sp_executesql, sp_prepexec and sp_execute. Storage and querying are
handed on to SQLite; only the T-SQL constructs that src/ uses are rewritten for it, and the
geography methods are computed on WKT. The T-SQL files named after the port run at the start.
Usage: python3 stubs/sqlserver.py PORT [FILE.sql ...]
"""
import math, re, socketserver, sqlite3, struct, sys, threading

RADIUS = 6378137.0  # the WGS84 sphere, metres
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
GEOMETHODS = 'Filter|BufferWithTolerance|STDistance|MakeValid|EnvelopeCenter|Lat|Long'
db = sqlite3.connect(':memory:', check_same_thread=False, isolation_level=None)
lock = threading.Lock()
errors = []  # SQLite hides a function's exception text: its message waits here


def coords(wkt):  # [(lat, lon), ...]; WKT puts longitude first
    nums = [float(x) for x in re.findall(r'-?\d+\.?\d*', wkt)]
    return list(zip(nums[1::2], nums[::2]))


def segment(a, b):  # metres from the origin to the segment a-b of the plane
    dx, dy = b[0] - a[0], b[1] - a[1]
    t = max(0, min(1, -(a[0] * dx + a[1] * dy) / (dx * dx + dy * dy or 1)))
    return math.hypot(a[0] + t * dx, a[1] + t * dy)


def distance(g, h):  # from a point to a point or a line, on a plane tangent at the point
    (p,), line = sorted((coords(g), coords(h)), key=len)
    xy = [(math.radians(lon - p[1]) * math.cos(math.radians(p[0])) * RADIUS,
           math.radians(lat - p[0]) * RADIUS) for lat, lon in line]
    return min(segment(a, b) for a, b in zip(xy, xy[1:] or xy))


def envelope_center(g):
    lats, lons = zip(*coords(g))
    return 'POINT(%r %r)' % ((min(lons) + max(lons)) / 2, (min(lats) + max(lats)) / 2)


def within(g, buffer):  # Filter: does g come within the buffer's distance of its point
    point, d = buffer.split(';')
    return int(distance(g, point) <= float(d))


def freetext(column, text):
    words = set(re.findall(r'\w+', (text or '').lower()))
    if not words:
        errors.append('Null or empty full-text predicate.')
        raise ValueError(errors[-1])
    return int(bool(words & set(re.findall(r'\w+', (column or '').lower()))))


FUNCTIONS = {
    'STGeomFromText': lambda wkt, srid: wkt,
    'BufferWithTolerance': lambda g, d, tolerance, relative: '%s;%r' % (g, d),  # a point's buffer
    'Filter': within,
    'STDistance': distance,
    'MakeValid': lambda g: g,
    'EnvelopeCenter': envelope_center,
    'Lat': lambda g: coords(g)[0][0],
    'Long': lambda g: coords(g)[0][1],
}
for name, f in FUNCTIONS.items():  # NULL in, NULL out
    db.create_function(name, -1, lambda *a, f=f: None if None in a else f(*a))
db.create_function('FREETEXT', 2, freetext)


def partner(sql, i, step):  # index of the parenthesis that closes (or opens) the one at i
    depth = 0
    while True:
        depth += {'(': 1, ')': -1}.get(sql[i], 0) * step
        if depth == 0:
            return i
        i += step


def rewrite(sql):
    sql = re.sub(r'GEOGRAPHY::', '', sql, flags=re.I)
    sql = re.sub(r'\b(WITH|OPTION)\s*\([^)]*\)', '', sql, flags=re.I)
    sql = re.sub(r'@\w+', lambda m: m.group().lower(), sql)
    m = re.search(r'DECLARE\s+(@\w+)\s+GEOGRAPHY\s*=\s*([^;]*);', sql, re.I)
    if m:
        sql = sql[:m.start()] + re.sub(m.group(1) + r'\b', '(%s)' % m.group(2), sql[m.end():])
    while True:  # receiver.Method(args) and receiver.Property become Method(receiver, args)
        m = re.search(r'\.(%s)\b(\()?' % GEOMETHODS, sql, re.I)
        if not m:
            return sql
        start, end = m.start(), m.end()
        if sql[start - 1] == ')':
            start = partner(sql, start - 1, -1)
        while re.match(r'[\w@.]', sql[start - 1]):
            start -= 1
        args = ''
        if m.group(2):
            close = partner(sql, end - 1, 1)
            args, end = (', ' + sql[end:close] if close > end else ''), close + 1
        sql = sql[:start] + m.group(1) + '(' + sql[start:m.start()] + args + ')' + sql[end:]


def run(sql, params):  # [(column names, rows)] of the statements that return rows
    sets = []
    for statement in rewrite(sql).split(';'):
        if not statement.strip() or re.match(r'\s*CREATE\s+(FULLTEXT|SPATIAL)\b', statement, re.I):
            continue  # full-text and spatial indexes change nothing here
        top = re.search(r'\bTOP\s*\((\d+)\)', statement, re.I)
        if top:
            statement = statement[:top.start()] + statement[top.end():] + ' LIMIT ' + top.group(1)
        try:
            cursor = db.execute(statement, params)
        except sqlite3.Error as e:  # with the function's own message where it left one
            raise ValueError(errors.pop() if errors else str(e))
        if cursor.description:
            sets.append(([d[0] for d in cursor.description], cursor.fetchall()))
    return sets


def bvarchar(s):
    return bytes([len(s)]) + s.encode('utf-16le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(kind, status):
    return struct.pack('<BHHQ', kind, status, 0, 0)


TYPES = {int: b'\x26\x04', float: b'\x6d\x08', str: b'\xe7\x40\x1f' + COLLATION}


def cell(kind, v):
    if v is None:
        return b'\xff\xff' if kind is str else b'\x00'
    if kind is str:
        data = str(v).encode('utf-16le')
        return struct.pack('<H', len(data)) + data
    return b'\x04' + struct.pack('<i', v) if kind is int else b'\x08' + struct.pack('<d', v)


def results(columns, rows):  # COLMETADATA and ROWs; a column's type is that of its values
    kinds = [type(next((r[i] for r in rows if r[i] is not None), '')) for i in range(len(columns))]
    out = b'\x81' + struct.pack('<H', len(columns)) + b''.join(
        struct.pack('<IH', 0, 1) + TYPES[k] + bvarchar(c) for k, c in zip(kinds, columns))
    for row in rows:
        out += b'\xd1' + b''.join(cell(k, v) for k, v in zip(kinds, row))
    return out


def value(data, i):  # a parameter's TYPE_INFO and value: NVARCHAR or INTN
    kind = data[i]
    if kind == 0x26:
        n = data[i + 2]
        return (int.from_bytes(data[i + 3:i + 3 + n], 'little', signed=True) if n else None), i + 3 + n
    if kind != 0xe7:
        raise ValueError('parameter type 0x%02x is not served' % kind)
    if data[i + 1:i + 3] == b'\xff\xff':
        raise ValueError('NVARCHAR(MAX) values are not served')
    i += 8
    n = struct.unpack_from('<H', data, i)[0]
    return (None, i + 2) if n == 0xffff else (data[i + 2:i + 2 + n].decode('utf-16le'), i + 2 + n)


class Handler(socketserver.BaseRequestHandler):
    def receive(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def send(self, payload):
        for i in range(0, max(len(payload), 1), 4000):
            chunk = payload[i:i + 4000]
            last = int(i + 4000 >= len(payload))
            self.request.sendall(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, 1, 0) + chunk)

    def answer(self, kind, data):
        if kind == 0x12:  # PRELOGIN: a version, and encryption not supported
            return b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff' + bytes([16, 0, 0, 0, 0, 0, 2])
        if kind == 0x10:  # LOGIN7: any login is taken
            return (token(0xad, b'\x01' + struct.pack('>I', 0x74000004) + bvarchar('sqlserver.py') + b'\x01\0\0\0')
                    + token(0xe3, b'\x07\x05' + COLLATION + b'\0')
                    + token(0xe3, b'\x04' + bvarchar('8000') + bvarchar('4096')) + done(0xfd, 0))
        if kind == 0x06:  # attention
            return done(0xfd, 0x20)
        inner, final = (0xfd, 0xfd) if kind == 0x01 else (0xff, 0xfe)
        extra = b''
        try:
            if kind == 0x01:  # SQL batch after ALL_HEADERS
                sql, params = data[struct.unpack_from('<I', data)[0]:].decode('utf-16le'), {}
            else:  # RPC after ALL_HEADERS: 0xFFFF, the procedure's id, option flags, parameters
                i = struct.unpack_from('<I', data)[0]
                proc, i, args = struct.unpack_from('<H', data, i + 2)[0], i + 6, []
                while i < len(data):
                    name = data[i + 1:i + 1 + 2 * data[i]].decode('utf-16le').lower().lstrip('@')
                    v, i = value(data, i + 2 + 2 * data[i])
                    args.append((name, v))
                if proc == 10:  # sp_executesql @stmt, @params, values
                    sql, params = args[0][1], dict(args[2:])
                elif proc == 13:  # sp_prepexec @handle OUTPUT, @params, @stmt, values
                    self.prepared.append(args[2][1])
                    sql, params = args[2][1], dict(args[3:])
                    extra = b'\xac\0\0\0\x01' + struct.pack('<IH', 0, 1) + b'\x26\x04\x04' + struct.pack('<i', len(self.prepared))
                elif proc == 12:  # sp_execute @handle, values
                    sql, params = self.prepared[args[0][1] - 1], dict(args[1:])
                else:
                    raise ValueError('procedure %d is not served' % proc)
            with lock:
                sets = run(sql, params)
            body, status = b''.join(results(*s) + done(inner, 1) for s in sets), 0
        except Exception as e:
            message = str(e)
            body = token(0xaa, struct.pack('<iBBH', 50000, 1, 16, len(message)) + message.encode('utf-16le')
                         + bvarchar('') + bvarchar('') + struct.pack('<i', 1))
            status = 2
        return body + extra + done(final, status)

    def handle(self):
        self.prepared = []
        try:
            while True:
                data, status = b'', 0
                while not status & 1:
                    kind, status, length = struct.unpack('>BBH', self.receive(8)[:4])
                    data += self.receive(length - 8)
                self.send(self.answer(kind, data))
        except EOFError:
            pass


if __name__ == '__main__':
    for path in sys.argv[2:]:
        with open(path) as f:
            run(f.read(), {})
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    server.daemon_threads = True
    print('SQL Server stand-in listening on 127.0.0.1:%s' % sys.argv[1], flush=True)
    server.serve_forever()
