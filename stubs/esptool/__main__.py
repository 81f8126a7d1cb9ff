# Stand-in for esptool and an ESP32 board (see README). The port names a file that stands for the
# board's 4 MiB flash, and the file <port>.chip names its chip type (ESP32 when it is absent); a
# port that does not exist fails as an unplugged board does, and --chip takes only plain chip names
# such as esp32c3. Writing takes as long as the baud rate would on a serial line.
import argparse, os, sys, time
from esptool import __version__

FLASH_SIZE = 4 * 1024 * 1024
CHUNK = 4096


def open_board(port):
    if not port or not os.path.isfile(port):
        sys.exit(f"A fatal error occurred: Could not open {port}, the port doesn't exist")
    return open(port, "r+b")


def board_chip(port):
    try:
        with open(port + ".chip") as f:
            return f.read().strip()
    except OSError:
        return "ESP32"


def erase_flash(args):
    with open_board(args.port) as flash:
        print("Erasing flash (this may take a while)...")
        flash.write(b"\xff" * FLASH_SIZE)
        flash.truncate()
    print("Chip erase completed successfully.")


def write_flash(args):
    pairs = args.addr_file
    if not pairs or len(pairs) % 2:
        sys.exit("A fatal error occurred: write_flash needs address and file pairs")
    images = []
    for addr, path in zip(pairs[::2], pairs[1::2]):
        with open(path, "rb") as f:
            data = f.read()
        address = int(addr, 0)
        if address + len(data) > FLASH_SIZE:
            sys.exit(f"A fatal error occurred: File {path} (length {len(data)}) at offset {address:#x} "
                     f"will not fit in {FLASH_SIZE} bytes of flash.")
        images.append((address, data))
    with open_board(args.port) as flash:
        for address, data in images:
            for offset in range(0, len(data), CHUNK):
                chunk = data[offset:offset + CHUNK]
                flash.seek(address + offset)
                flash.write(chunk)
                flash.flush()
                time.sleep(len(chunk) * 10 / args.baud)
                done = (offset + len(chunk)) * 100 // len(data)
                print(f"Writing at {address + offset:#010x}... ({done}%)", flush=True)
            print(f"Wrote {len(data)} bytes at {address:#010x}.", flush=True)
    print("Hard resetting via RTS pin...")


def main():
    parser = argparse.ArgumentParser(prog="esptool")
    parser.add_argument("--chip", "-c", default="auto",
                        choices=["auto", "esp32", "esp32s2", "esp32s3", "esp32c3", "esp32c6"])
    parser.add_argument("--port", "-p")
    parser.add_argument("--baud", "-b", type=int, default=115200)
    commands = parser.add_subparsers(dest="command", required=True)
    commands.add_parser("version")
    commands.add_parser("erase_flash")
    commands.add_parser("write_flash").add_argument("addr_file", nargs="*")
    args = parser.parse_args()
    if args.command == "version":
        print(__version__)
        return
    print(f"esptool v{__version__}")
    print(f"Connecting to {args.chip} on {args.port}...")
    if args.chip == "auto":
        print(f"Detecting chip type... {board_chip(args.port)}")
    {"erase_flash": erase_flash, "write_flash": write_flash}[args.command](args)


if __name__ == "__main__":
    main()
