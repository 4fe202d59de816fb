"""Stand-in for the MVI-2 spinner control board behind MouseSpinner (003), on its serial line.

instrument.py serves it as the kind MVI2; the board's serial line is the NAME_in_pipe
pseudo-terminal (NAME_ev_pipe and NAME_rd_pipe stay unused). A command is "<op><id>[,arg...]"
ending in CR. The board acknowledges it with "ack<id as 3 digits>" and ends it with
"<op><id>,<status>[,value]", status 0 when done and 1 for an argument it refuses (a velocity
of 0, a step mode or current index it lacks, a move other than to an angle below 360). A bare CR
clears the board's input and is answered "e0" alone. A move or homing ends after the time its
microsteps take at the velocity set; a command sent meanwhile is answered "busy".
"""
import re
import time

from instrument import Device

DONE, REFUSED = 0, 1
FULL_STEPS_PER_TURN = 200
MICROSTEPS = (1, 2, 4, 16)      # SetMicroStepMode.StepMode: Full, Half, Quarter, Sixteenth
ABSOLUTE_ANGLE = 4              # MoveMotor.MotionType.AbsoluteAngle
REVISIONS = (103, 112)          # GetFirmwareRevision.FirmwareType: Bootloader, Application


class Mvi2(Device):
    def __init__(self, name, ev, rd):
        Device.__init__(self, name, ev, rd)
        self.angle = 0
        self.step_mode = 0
        self.currents = [0, 0]                              # holding, running
        self.motion = {"ha": 0, "hv": 0, "ma": 0, "mv": 0}  # accelerations, velocities
        self.moving = None                                  # (end time, completion line, angle)

    def command(self, line):
        if not line:
            return "e0"
        if self.moving:
            return "busy"
        m = re.match(r"([a-z]{2})(\d+)((?:,\d+)*)$", line)
        if not m:
            return "e1"
        op, cid = m.group(1), int(m.group(2))
        args = [int(a) for a in m.group(3).split(",")[1:]]
        self.answer("ack%03d" % cid)
        try:
            value = getattr(self, "do_" + op)(*args)
        except (AttributeError, TypeError, ValueError, IndexError):
            return "%s%d,%d" % (op, cid, REFUSED)
        if isinstance(value, tuple):  # a move: its completion comes when it ends
            self.moving = (time.monotonic() + value[0], "%s%d,%d" % (op, cid, DONE), value[1])
            return None
        return "%s%d,%d" % (op, cid, DONE) + ("" if value is None else ",%d" % value)

    def tick(self):
        if self.moving and time.monotonic() >= self.moving[0]:
            _, line, self.angle = self.moving
            self.moving = None
            self.answer(line)

    def travel(self, target, velocity):
        if not velocity:  # not set since power-up
            raise ValueError(velocity)
        steps = abs(target - self.angle) * FULL_STEPS_PER_TURN * MICROSTEPS[self.step_mode] / 360.0
        return (steps / velocity, target)

    def do_fw(self, kind):
        return REVISIONS[kind]

    def do_us(self, mode):
        if mode >= len(MICROSTEPS):
            raise ValueError(mode)
        self.step_mode = mode

    def do_mc(self, which, value):
        self.currents[which] = value

    def do_ha(self, value):
        self.motion["ha"] = value

    def do_hv(self, value):
        if not value:
            raise ValueError(value)
        self.motion["hv"] = value

    def do_ma(self, value):
        self.motion["ma"] = value

    def do_mv(self, value):
        if not value:
            raise ValueError(value)
        self.motion["mv"] = value

    def do_hm(self, mode):
        return self.travel(0, self.motion["hv"])

    def do_mm(self, kind, value):
        if kind != ABSOLUTE_ANGLE or value >= 360:
            raise ValueError(kind)
        return self.travel(value, self.motion["mv"])

    def do_ap(self):
        return self.angle


DEVICES = {"MVI2": Mvi2}
