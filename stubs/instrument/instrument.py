#!/usr/bin/env python3
"""Stand-in for the maker's USB port router (COM server CaliperPortRouterLib.CaliperUSBRouter,
which serves each instrument channel as the named pipe \\\\.\\pipe\\<name>) and for the
instruments behind it.

    python3 stubs/instrument/instrument.py [--root DIR] NAME[=KIND] ...

For each NAME it makes three pseudo-terminals in raw mode, linked at DIR/NAME_in_pipe,
DIR/NAME_ev_pipe and DIR/NAME_rd_pipe (DIR defaults to /pipe, where MONO_IOMAP=all sends
\\\\.\\pipe\\X), prints "ready" once all links exist and runs until killed, removing its links.

Channels: IN takes ASCII commands ending in CR and answers each with one line ending in CR;
EV carries event lines "time_ms,deviceID,eventCode,severity,caption,detail" ending in CR;
RD carries binary data packets.

KIND picks the device class (default "Generic", the Device class below). Every module
devices_*.py beside this file is imported and adds its DEVICES = {"KIND": Class, ...}.
A device class has __init__(self, name, ev, rd), command(self, line) -> str (one reply line
without terminator, or None for no reply) and tick(self), called about every 100 ms; its
answer(text) writes a further line on IN.
"""

import argparse
import glob
import importlib.util
import os
import select
import signal
import struct
import sys
import time
import tty
import zlib

TERMINATOR = b"\r"
TICK_SECONDS = 0.1


class Device:
    """The generic instrument. Commands are dispatched to do_<VERB>(self, args) methods, where
    VERB is the first word in upper case with '?' spelled '_Q' (IDN? -> do_IDN_Q) and args is
    the rest of the line; a method returns the text after the echoed verb, or None. The reply
    is "RA 0 <VERB>[ <text>]"; an unknown verb gets "ER 1016 <VERB> Invalid command" and a bad
    argument "ER 1008 <VERB> Invalid argument" (the 4-digit code is an EVEventType + 1000).

    Generic commands: IDN?, GET_CARTRIDGE_STATE, RESET_CLOCK, SET_CARTRIDGE 0|1 (raises EV 21
    inserted / 20 removed), HOME_ALL (EV 48 after 3 ticks), EVENT code severity caption[,detail]
    (an event line as the instrument raises it), START_DATA RD|SD mask_hex (one packet per tick,
    each split across two RD writes), STOP_DATA.
    """

    MANUFACTURER = "MileVia"
    DEVICE_TYPE = "Generic"
    FIRMWARE = "1.0.0"
    DEVICE_ID = 0

    def __init__(self, name, ev, rd):
        self.name = name
        self.ev = ev
        self.rd = rd
        self.serial = "%08X" % zlib.crc32(name.encode("ascii", "replace"))
        self.clock = time.monotonic()
        self.cartridge = 0
        self.home_ticks = 0
        self.stream = None          # (format, mask) while streaming
        self.packets = 0
        self.pending = b""

    def now_ms(self):
        return int((time.monotonic() - self.clock) * 1000)

    def command(self, line):
        line = line.strip()
        if not line:
            return None
        verb, _, args = line.partition(" ")
        verb = verb.upper()
        handler = getattr(self, "do_" + verb.replace("?", "_Q"), None)
        if handler is None:
            return "ER 1016 %s Invalid command" % verb
        try:
            text = handler(args.strip())
        except (ValueError, IndexError, struct.error):
            return "ER 1008 %s Invalid argument" % verb
        return "RA 0 %s" % verb + (" " + text if text else "")

    def tick(self):
        if self.home_ticks:
            self.home_ticks -= 1
            if not self.home_ticks:
                self.ev(48, 3, "System home completed", "all axes")
        if self.stream:
            packet = self.make_packet(*self.stream)
            half = len(packet) // 2
            self.rd(self.pending + packet[:half])
            self.pending = packet[half:]

    # --- commands ---------------------------------------------------------------------------

    def do_IDN_Q(self, args):
        return "%s, %s, %s, %s" % (self.MANUFACTURER, self.DEVICE_TYPE, self.serial, self.FIRMWARE)

    def do_GET_CARTRIDGE_STATE(self, args):
        return str(self.cartridge)

    def do_RESET_CLOCK(self, args):
        self.clock = time.monotonic()
        self.packets = 0
        return None

    def do_SET_CARTRIDGE(self, args):
        state = int(args)
        if state not in (0, 1):
            raise ValueError(args)
        if state != self.cartridge:
            self.cartridge = state
            if state:
                self.ev(21, 3, "Cartridge inserted", "slot 1")
            else:
                self.ev(20, 3, "Cartridge removed", "slot 1")
        return str(state)

    def do_HOME_ALL(self, args):
        self.home_ticks = 3
        return None

    def do_EVENT(self, args):
        code, severity, rest = args.split(" ", 2)
        caption, _, detail = rest.partition(",")
        self.ev(int(code), int(severity), caption.strip(), detail.strip())
        return None

    def do_START_DATA(self, args):
        fmt, mask = args.split()
        fmt = fmt.upper()
        if fmt not in ("RD", "SD"):
            raise ValueError(fmt)
        mask = int(mask, 16)
        if mask <= 0 or mask > (0xFFFF if fmt == "RD" else 0xFFFFFFFF):
            raise ValueError(mask)
        self.stream = (fmt, mask)
        return None

    def do_STOP_DATA(self, args):
        self.stream = None
        if self.pending:
            self.rd(self.pending)
            self.pending = b""
        return None

    # --- data ---------------------------------------------------------------------------------

    def make_packet(self, fmt, mask):
        """"RD" + UInt16 mask + Int64 microseconds, or "SD" + UInt32 mask + UInt32 milliseconds,
        then one little-endian float per set mask bit: packet number + 0.25 * channel."""
        elapsed = time.monotonic() - self.clock
        if fmt == "RD":
            head = b"RD" + struct.pack("<Hq", mask, int(elapsed * 1000000))
        else:
            head = b"SD" + struct.pack("<II", mask, int(elapsed * 1000) & 0xFFFFFFFF)
        count = bin(mask).count("1")
        values = [self.packets + 0.25 * k for k in range(count)]
        self.packets += 1
        return head + struct.pack("<%df" % count, *values)


DEVICES = {"Generic": Device}


class Pty:
    """One raw pseudo-terminal; its slave is linked at path and also held open here, so the
    master never sees a hang-up while the client closes and reopens it."""

    def __init__(self, path):
        self.path = path
        self.master, self.slave = os.openpty()
        tty.setraw(self.slave)
        os.set_blocking(self.master, False)
        if os.path.lexists(path):
            os.unlink(path)
        os.symlink(os.ttyname(self.slave), path)

    def write(self, data):
        # A client that does not read fills the pty buffer: what does not fit is dropped, as a
        # USB device drops data no host collects.
        while data:
            try:
                data = data[os.write(self.master, data):]
            except (BlockingIOError, InterruptedError):
                return

    def read(self):
        try:
            return os.read(self.master, 4096)
        except (BlockingIOError, InterruptedError):
            return b""

    def close(self):
        try:
            if os.path.islink(self.path):
                os.unlink(self.path)
        finally:
            os.close(self.master)
            os.close(self.slave)


class Instrument:
    """One NAME: its device object and its IN, EV and RD pseudo-terminals."""

    def __init__(self, root, name, cls):
        self.inp = Pty(os.path.join(root, name + "_in_pipe"))
        self.evp = Pty(os.path.join(root, name + "_ev_pipe"))
        self.rdp = Pty(os.path.join(root, name + "_rd_pipe"))
        self.started = time.monotonic()
        self.line = b""
        self.device = cls(name, self.ev, self.rdp.write)
        self.device.answer = self.answer

    def answer(self, text):
        """Writes one line on IN: a reply, or a line the device sends unasked later."""
        self.inp.write(text.encode("ascii", "replace") + TERMINATOR)

    def ev(self, event_code, severity, caption, detail=""):
        now = getattr(self.device, "now_ms", None) if hasattr(self, "device") else None
        time_ms = now() if now else int((time.monotonic() - self.started) * 1000)
        device_id = getattr(self.device, "DEVICE_ID", 0) if hasattr(self, "device") else 0
        text = "%d,%d,%d,%d,%s,%s" % (time_ms, device_id, event_code, severity, caption, detail)
        self.evp.write(text.encode("ascii", "replace") + TERMINATOR)

    def on_input(self):
        self.line += self.inp.read()
        while TERMINATOR in self.line:
            raw, self.line = self.line.split(TERMINATOR, 1)
            text = raw.replace(b"\n", b"").decode("ascii", "replace")
            try:
                reply = self.device.command(text)
            except Exception as err:  # a fault in a device class answers as the instrument would
                print("instrument: %s: %r: %s" % (self.device.name, text, err), file=sys.stderr)
                reply = "ER 1009 %s Software error" % (text.split(" ")[0].upper() if text else "")
            if reply is not None:
                self.answer(reply)

    def close(self):
        for p in (self.inp, self.evp, self.rdp):
            p.close()


def load_kinds():
    here = os.path.dirname(os.path.abspath(__file__))
    kinds = dict(DEVICES)
    for path in sorted(glob.glob(os.path.join(here, "devices_*.py"))):
        name = os.path.splitext(os.path.basename(path))[0]
        spec = importlib.util.spec_from_file_location(name, path)
        module = importlib.util.module_from_spec(spec)
        spec.loader.exec_module(module)
        kinds.update(getattr(module, "DEVICES", {}))
    return kinds


def main(argv=None):
    parser = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    parser.add_argument("--root", default="/pipe", help="folder of the pipe links (default /pipe)")
    parser.add_argument("names", nargs="+", metavar="NAME[=KIND]")
    opts = parser.parse_args(argv)

    # devices_*.py import this file as "instrument": let them share this module.
    sys.modules.setdefault("instrument", sys.modules[__name__])
    kinds = load_kinds()
    os.makedirs(opts.root, exist_ok=True)

    instruments = []
    stop = []
    for sig in (signal.SIGTERM, signal.SIGINT, signal.SIGHUP):
        signal.signal(sig, lambda *_: stop.append(True))
    try:
        for spec in opts.names:
            name, _, kind = spec.partition("=")
            kind = kind or "Generic"
            if kind not in kinds:
                parser.error("unknown KIND %r (known: %s)" % (kind, ", ".join(sorted(kinds))))
            instruments.append(Instrument(opts.root, name, kinds[kind]))
        print("ready", flush=True)

        by_fd = {}
        for inst in instruments:
            by_fd[inst.inp.master] = inst.on_input
            # Whatever a client writes on EV or RD is read and dropped.
            by_fd[inst.evp.master] = inst.evp.read
            by_fd[inst.rdp.master] = inst.rdp.read
        next_tick = time.monotonic() + TICK_SECONDS
        while not stop:
            try:
                ready, _, _ = select.select(list(by_fd), [], [], max(0.0, next_tick - time.monotonic()))
            except InterruptedError:
                continue
            for fd in ready:
                by_fd[fd]()
            if time.monotonic() >= next_tick:
                next_tick += TICK_SECONDS
                for inst in instruments:
                    try:
                        inst.device.tick()
                    except Exception as err:
                        print("instrument: %s: tick: %s" % (inst.device.name, err), file=sys.stderr)
    finally:
        for inst in instruments:
            inst.close()
    return 0


if __name__ == "__main__":
    sys.exit(main())
