#!/usr/bin/env python3
"""Stand-in for the companion application that the plug-ins start as `server.py PORT HOST`.

It listens on 127.0.0.1:PORT: each connection carries one JSON message
{"function", "args", "versionMajor", "versionMinor"}; `check` is answered by protocol
version, every other function is printed as "HOST FUNCTION" and answered with no args,
and it exits after answering `stop`. Each line typed on standard input, "FUNCTION [ARG]",
is sent to the plug-in's own listener and the answer printed, in place of the
companion's own windows. Python 3 standard library only."""
import json
import os
import socket
import sys
import threading

VERSION_MAJOR = 1
VERSION_MINOR = 1
PLUGIN_PORTS = {"revit": 11001, "autocad": 11003}


def message(function, args=None):
    return {"function": function, "args": args,
            "versionMajor": VERSION_MAJOR, "versionMinor": VERSION_MINOR}


def read_message(conn):
    """Reads until the text parses: the plug-ins do not shut their sending side."""
    data = b""
    while True:
        chunk = conn.recv(1024)
        data += chunk
        try:
            return json.loads(data.decode("utf-8"))
        except ValueError:
            if not chunk:
                raise


def serve(port, host):
    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind(("127.0.0.1", port))
    listener.listen()
    while True:
        conn, _ = listener.accept()
        with conn:
            try:
                request = read_message(conn)
            except (OSError, ValueError) as error:
                print(f"{host}: unreadable request: {error}", flush=True)
                continue
            function = request.get("function")
            if function == "check":
                compatible = request.get("versionMajor") == VERSION_MAJOR
                answer = message(function, ["OK" if compatible else "Incompatible protocol version"])
            else:
                print(f"{host} {function}", flush=True)
                answer = message(function)
            conn.sendall(json.dumps(answer).encode("utf-8"))
        if function == "stop":
            os._exit(0)


def send(port, line):
    """Sends a typed request to the plug-in's listener and prints its answer."""
    function, _, arg = line.strip().partition(" ")
    try:
        with socket.create_connection(("127.0.0.1", port)) as conn:
            conn.sendall(json.dumps(message(function, [arg] if arg else None)).encode("utf-8"))
            reply = b""
            while chunk := conn.recv(1024):
                reply += chunk
        print(reply.decode("utf-8"), flush=True)
    except OSError as error:
        print(f"{function}: {error}", flush=True)


def type_requests(port):
    for line in sys.stdin:
        if line.strip():
            send(port, line)


if __name__ == "__main__":
    port, host = int(sys.argv[1]), sys.argv[2]
    threading.Thread(target=type_requests, args=(PLUGIN_PORTS[host],), daemon=True).start()
    serve(port, host)
