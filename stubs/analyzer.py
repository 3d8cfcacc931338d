#!/usr/bin/env python3
"""Заглушка анализатора Urit 5160 (устройство, в этот проект не входит).

Отправляет сообщение HL7 из файла, указанного в командной строке, по MLLP на host:port, как
анализатор отправляет результаты, и печатает полученный ACK.

    python3 stubs/analyzer.py stubs/urit5160-oru-r01.hl7 HOST PORT
"""
import argparse
import socket


def main():
    parser = argparse.ArgumentParser(description="Заглушка анализатора Urit 5160")
    parser.add_argument("file", help="сообщение HL7, по сегменту в строке")
    parser.add_argument("host")
    parser.add_argument("port", type=int)
    args = parser.parse_args()

    with open(args.file, encoding="utf-8") as f:
        segments = [line.rstrip("\r\n") for line in f if line.strip()]
    message = ("\r".join(segments) + "\r").encode("utf-8")

    with socket.create_connection((args.host, args.port), timeout=30) as connection:
        connection.sendall(b"\x0b" + message + b"\x1c\r")
        ack = b""
        while not ack.endswith(b"\x1c\r"):
            data = connection.recv(4096)
            if not data:
                break
            ack += data

    print(ack.strip(b"\x0b\x1c\r").decode("utf-8", "replace").replace("\r", "\n"))


if __name__ == "__main__":
    main()
