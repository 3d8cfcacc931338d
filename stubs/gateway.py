#!/usr/bin/env python3
"""Заглушка адаптера шлюза (другая программа, в этот проект не входит).

Небольшая рабочая замена для проверки вручную: слушает HL7 по MLLP на порту из командной
строки и отвечает на каждое сообщение ACK, вычисленным из него: MSA|AA|<MSH-10> для сообщения
с сегментом MSH и идентификатором, иначе MSA|AE. Печатает, что получила: тип сообщения,
идентификатор, OBR-3 и число строк OBX.

Второй порт, если указан, — HTTP API уведомлений. Basic-авторизация: код оборудования как имя
и как пароль (иначе 401). POST /api/notifications/register запоминает код; GET /api/notifications
возвращает уведомления, поставленные в очередь для кода (401 для незарегистрированного);
POST /api/notifications/send?equipmentId=CODE ставит в очередь уведомление с телом запроса.

    python3 stubs/gateway.py HL7_PORT [HTTP_PORT]
"""
import argparse
import base64
import json
import socketserver
import sys
import threading
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

START, END = b"\x0b", b"\x1c\r"


def fields_of(segments, name):
    for segment in segments:
        if segment.startswith(name + "|"):
            return segment.split("|")
    return None


def field(fields, index):
    return fields[index] if fields and len(fields) > index else ""


def build_ack(message):
    """ACK на одно сообщение HL7 и строка с описанием полученного."""
    segments = [s for s in message.replace("\n", "\r").split("\r") if s]
    msh = fields_of(segments, "MSH")
    control_id = field(msh, 9)
    obr = fields_of(segments, "OBR")
    obx_count = sum(1 for s in segments if s.startswith("OBX|"))
    summary = "type=%s control_id=%s OBR-3=%s OBX=%d" % (field(msh, 8), control_id, field(obr, 3), obx_count)

    if msh and control_id:
        msa = "MSA|AA|%s" % control_id
    else:
        msa = "MSA|AE|%s|Нет сегмента MSH или идентификатора MSH-10" % control_id
    now = datetime.now().strftime("%Y%m%d%H%M%S")
    ack = "MSH|^~\\&|GATEWAY|STUB|%s|%s|%s||ACK^R01|ACK%s|P|2.3.1\r%s\r" % (
        field(msh, 2), field(msh, 3), now, now, msa)
    return ack, summary


class MllpHandler(socketserver.BaseRequestHandler):
    def handle(self):
        buffer = b""
        while True:
            data = self.request.recv(4096)
            if not data:
                return
            buffer += data
            while START in buffer and END in buffer[buffer.index(START):]:
                start = buffer.index(START)
                end = buffer.index(END, start)
                message = buffer[start + 1:end].decode("utf-8", "replace")
                buffer = buffer[end + len(END):]
                ack, summary = build_ack(message)
                print("HL7 received: " + summary, flush=True)
                self.request.sendall(START + ack.encode("utf-8") + END)


registered = set()
queues = {}
lock = threading.Lock()


class NotificationsHandler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def equipment_id(self):
        """Код оборудования из Basic-авторизации, если имя и пароль совпадают."""
        header = self.headers.get("Authorization", "")
        if not header.startswith("Basic "):
            return None
        try:
            user, _, password = base64.b64decode(header[6:]).decode("utf-8").partition(":")
        except ValueError:
            return None
        return user if user and user == password else None

    def do_POST(self):
        url = urlparse(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
        if url.path == "/api/notifications/send":
            code = parse_qs(url.query).get("equipmentId", [""])[0]
            with lock:
                queue = queues.setdefault(code, [])
                notification = {"id": len(queue) + 1, "message": body,
                                "createdAt": datetime.now().isoformat(timespec="seconds")}
                queue.append(notification)
            print("notification queued for %s: %s" % (code, body), flush=True)
            return self.reply(200, notification)
        if url.path == "/api/notifications/register":
            code = self.equipment_id()
            if code is None:
                return self.reply(401, {"error": "unauthorized"})
            with lock:
                registered.add(code)
            print("registered: %s" % code, flush=True)
            return self.reply(200, {"equipmentId": code})
        self.reply(404, {"error": "not found"})

    def do_GET(self):
        if urlparse(self.path).path != "/api/notifications":
            return self.reply(404, {"error": "not found"})
        code = self.equipment_id()
        with lock:
            if code is None or code not in registered:
                return self.reply(401, {"error": "unauthorized"})
            notifications = list(queues.get(code, []))
        self.reply(200, notifications)

    def log_message(self, format, *args):
        print("HTTP " + format % args, flush=True)


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description="Заглушка адаптера шлюза")
    parser.add_argument("hl7_port", type=int, help="порт HL7 (MLLP)")
    parser.add_argument("http_port", type=int, nargs="?", help="порт HTTP API уведомлений")
    args = parser.parse_args()

    if args.http_port:
        http = ThreadingHTTPServer(("127.0.0.1", args.http_port), NotificationsHandler)
        threading.Thread(target=http.serve_forever, daemon=True).start()
        print("HTTP API listening on 127.0.0.1:%d" % args.http_port, flush=True)

    hl7 = Server(("127.0.0.1", args.hl7_port), MllpHandler)
    print("MLLP listening on 127.0.0.1:%d" % args.hl7_port, flush=True)
    try:
        hl7.serve_forever()
    except KeyboardInterrupt:
        sys.exit(0)


if __name__ == "__main__":
    main()
