#!/usr/bin/python3
"""Stand-in for SQL Server's default instance and the named instances its data file lists: a small
TDS listener on port 1433 of every local address, and the SQL Server Browser's answer on UDP 1434.

It answers SqlClient's pre-login (no encryption), signs the client in with its Kerberos ticket
(GSSAPI, through Debian's python3-gssapi and the keytab in KRB5_KTNAME), reports the version from
the data file, and answers "select value, comment from master.dbo.<table>" with that table's rows
from the data file. A user the data file does not list is refused with error 18456. The browser's
instance query (0x04, the instance name, 0) for an instance in the data file's "instances" is
answered with that instance on port 1433; any other is not answered. The data file (JSON, see
master.json) is read anew for every sign-in, query and instance query.
Usage: tds_listener.py DATAFILE
"""
import json
import re
import socket
import struct
import sys
import threading

import gssapi

DATA_FILE = sys.argv[1]
TABULAR_RESULT, SQL_BATCH, LOGIN7, SSPI_MESSAGE, PRELOGIN = 0x04, 0x01, 0x10, 0x11, 0x12
TDS_74 = 0x74000004


def read_data():
    with open(DATA_FILE) as f:
        return json.load(f)


def read_message(conn):
    """One TDS message (its packets joined): (type, payload), or (None, None) at the end."""
    payload, kind = b"", None
    while True:
        header = b""
        while len(header) < 8:
            chunk = conn.recv(8 - len(header))
            if not chunk:
                return None, None
            header += chunk
        kind, status, length = header[0], header[1], struct.unpack(">H", header[2:4])[0]
        body = b""
        while len(body) < length - 8:
            chunk = conn.recv(length - 8 - len(body))
            if not chunk:
                return None, None
            body += chunk
        payload += body
        if status & 0x01:
            return kind, payload


def send(conn, payload, kind=TABULAR_RESULT):
    conn.sendall(struct.pack(">BBHHBB", kind, 0x01, len(payload) + 8, 0, 1, 0) + payload)


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def done(status=0, command=0, rows=0):
    return struct.pack("<BHHQ", 0xFD, status, command, rows)


def error(number, state, severity, message):
    body = struct.pack("<iBB", number, state, severity) + us_varchar(message) + b_varchar(socket.gethostname()) + b_varchar("") + struct.pack("<i", 0)
    return struct.pack("<BH", 0xAA, len(body)) + body


def prelogin_response(version):
    # options VERSION, ENCRYPTION (not supported), INSTOPT, MARS, then the terminator
    options = [(0x00, struct.pack(">BBHH", version[0], version[1], version[2], 0)), (0x01, b"\x02"), (0x02, b"\x00"), (0x04, b"\x00")]
    offset, table, data = 5 * len(options) + 1, b"", b""
    for token, value in options:
        table += struct.pack(">BHH", token, offset + len(data), len(value))
        data += value
    return table + b"\xff" + data


def login_ack(version):
    body = struct.pack(">BI", 1, TDS_74) + b_varchar("Microsoft SQL Server") + struct.pack(">BBH", version[0], version[1], version[2])
    database = b"\x01" + b_varchar("master") + b_varchar("master")
    return struct.pack("<BH", 0xE3, len(database)) + database + struct.pack("<BH", 0xAD, len(body)) + body + done()


def rows_response(rows):
    collation = b"\x09\x04\xd0\x00\x34"
    columns = struct.pack("<BH", 0x81, 2)
    columns += struct.pack("<IHB", 0, 0x0008, 0x38) + b_varchar("value")
    columns += struct.pack("<IHBH", 0, 0x0009, 0xE7, 8000) + collation + b_varchar("comment")
    for value, comment in rows:
        text = comment.encode("utf-16-le")
        columns += b"\xd1" + struct.pack("<iH", value, len(text)) + text
    return columns + done(0x10, 0xC1, len(rows))


def sign_in(conn, login):
    """Accepts the Kerberos context from LOGIN7's SSPI blob; the user's name, or None. A context
    complete in one step is not answered with its last token: SqlClient under Mono waits on after
    reading one (seen here), and it needs none to go on."""
    sspi_offset, sspi_length = struct.unpack("<HH", login[78:82])
    token = login[sspi_offset:sspi_offset + sspi_length]
    if not (login[25] & 0x80) or not token:
        return None
    context = gssapi.SecurityContext(usage="accept", creds=gssapi.Credentials(usage="accept"))
    while True:
        reply = context.step(token)
        if reply and not context.complete:
            send(conn, struct.pack("<BH", 0xED, len(reply)) + reply)
            kind, token = read_message(conn)
            if kind != SSPI_MESSAGE:
                return None
        if context.complete:
            return str(context.initiator_name).split("@")[0]
        if not token:
            return None


def serve(conn):
    with conn:
        data = read_data()
        version = data["version"]
        kind, payload = read_message(conn)
        if kind != PRELOGIN:
            return
        send(conn, prelogin_response(version))
        kind, payload = read_message(conn)
        if kind != LOGIN7:
            return
        try:
            user = sign_in(conn, payload)
        except gssapi.exceptions.GSSError as e:
            print("tds_listener: sign-in failed:", e, file=sys.stderr)
            user = None
        if user is None or user not in read_data()["logins"]:
            send(conn, error(18456, 1, 14, "Login failed for user '%s'." % user) + done(0x0002))
            return
        send(conn, login_ack(version))
        while True:
            kind, payload = read_message(conn)
            if kind is None:
                return
            if kind != SQL_BATCH:
                continue
            headers_length = struct.unpack("<I", payload[0:4])[0]
            text = payload[headers_length:].decode("utf-16-le").strip()
            match = re.fullmatch(r"select value, comment from master\.dbo\.(\w+)", text, re.IGNORECASE)
            tables = read_data()["tables"]
            if match and match.group(1).lower() in tables:
                send(conn, rows_response(tables[match.group(1).lower()]))
            else:
                send(conn, error(208, 1, 16, "Invalid object name or statement: %s" % text) + done(0x0002))


def browse():
    browser = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    browser.bind(("", 1434))
    while True:
        query, client = browser.recvfrom(1024)
        asked = query[1:].split(b"\0")[0].decode("ascii", "replace").upper()
        data = read_data()
        listed = [name for name in data.get("instances", []) if name.upper() == asked]
        if query[:1] == b"\x04" and listed:
            text = "ServerName;%s;InstanceName;%s;IsClustered;No;Version;%d.%02d.%d.00;tcp;1433;;" % (
                socket.gethostname(), listed[0], *data["version"])
            browser.sendto(struct.pack("<BH", 0x05, len(text)) + text.encode("ascii"), client)


def main():
    threading.Thread(target=browse, daemon=True).start()
    server = socket.socket()
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("", 1433))
    server.listen(8)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    main()
