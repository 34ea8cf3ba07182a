#!/usr/bin/env python3
# Makes the two placeholder resources embedded in RenameStudio, next to this script:
#   Studio.Audio - the sound bank read by Sounds.ReadBank (Core.cs). Every clip is a SILENT
#                  placeholder: 20 ms of zero samples at 24000 Hz, one per sound name the code plays.
#   Studio.ico   - a blank placeholder window icon: one 32x32 32-bit PNG entry in one plain colour.
# Both outputs are deterministic (gzip mtime 0, fixed zlib level). Python 3 standard library only.
import gzip
import os
import struct
import zlib

HERE = os.path.dirname(os.path.abspath(__file__))

# Every name passed to Sounds.Play, directly or through the sound/cue parameters of Btn, I,
# MenuEntry, ToolIcon, CompactIcon, ChromeIcon and the edit menu's Command.
NAMES = [
    "back", "cancel", "check", "close", "collapse", "complete", "copy", "delete", "drag-start",
    "drop", "error", "expand", "open", "paste", "press", "receive", "reorder", "select", "send",
    "snap", "success", "toggle-off", "toggle-on", "uncheck", "undo", "volume-change",
]
TAG = 0x33305352
GAIN = 36
RATE = 24000
SAMPLES = RATE // 50  # 20 ms


def dotnet_string(text):
    # BinaryWriter.Write(string): 7-bit-encoded byte length, then UTF-8.
    data = text.encode("utf-8")
    n, prefix = len(data), bytearray()
    while n >= 0x80:
        prefix.append((n & 0x7F) | 0x80)
        n >>= 7
    prefix.append(n)
    return bytes(prefix) + data


def make_bank():
    assert len(NAMES) == len(set(NAMES)) and 0 < len(NAMES) <= 78
    out = bytearray(struct.pack("<ii", TAG, len(NAMES)))
    for name in NAMES:
        # Deltas of a silent clip are all zero: low bytes half then high bytes half.
        wave = bytes(SAMPLES * 2)
        out += dotnet_string(name) + struct.pack("<BHi", GAIN, RATE, len(wave)) + wave
    return gzip.compress(bytes(out), compresslevel=9, mtime=0)


def png_chunk(kind, data):
    return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)


def make_icon(size=32, rgba=(0x4A, 0x6F, 0xA5, 0xFF)):
    rows = b"".join(b"\x00" + bytes(rgba) * size for _ in range(size))
    png = (b"\x89PNG\r\n\x1a\n"
           + png_chunk(b"IHDR", struct.pack(">IIBBBBB", size, size, 8, 6, 0, 0, 0))
           + png_chunk(b"IDAT", zlib.compress(rows, 9))
           + png_chunk(b"IEND", b""))
    # ICONDIR, one ICONDIRENTRY (32x32, 1 plane, 32 bpp, image right after the 22-byte header).
    header = struct.pack("<HHH", 0, 1, 1) + struct.pack("<BBBBHHII", size, size, 0, 0, 1, 32, len(png), 22)
    return header + png


if __name__ == "__main__":
    with open(os.path.join(HERE, "Studio.Audio"), "wb") as f:
        f.write(make_bank())
    with open(os.path.join(HERE, "Studio.ico"), "wb") as f:
        f.write(make_icon())
