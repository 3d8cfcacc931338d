#!/usr/bin/env python3
"""Заглушка адаптера шлюза (другая программа, в этот проект не входит).

Небольшая рабочая замена для проверки вручную: слушает HL7 по MLLP на порту из командной
строки и отвечает на каждое сообщение ACK, вычисленным из него: MSA|AA|<MSH-10> для сообщения
с сегментом MSH и идентификатором, иначе MSA|AE. Печатает, что получила: тип сообщения,
идентификатор, OBR-3 и число строк OBX.

    python3 stubs/gateway.py HL7_PORT
"""
import argparse
import socketserver
import sys
from datetime import datetime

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
        msa = "MSA|AE|%s|No MSH segment or MSH-10 control id" % control_id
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


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description="Заглушка адаптера шлюза")
    parser.add_argument("hl7_port", type=int, help="порт HL7 (MLLP)")
    args = parser.parse_args()

    hl7 = Server(("127.0.0.1", args.hl7_port), MllpHandler)
    print("MLLP listening on 127.0.0.1:%d" % args.hl7_port, flush=True)
    try:
        hl7.serve_forever()
    except KeyboardInterrupt:
        sys.exit(0)


if __name__ == "__main__":
    main()
