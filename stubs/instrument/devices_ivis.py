"""Stand-in for the IVIS instrument firmware behind IVISDevices (001): the system board, the
motor controller, the digital/analog I/O board, the heater controller and the X-ray source.

Each class is one device on its three pipes (<Name>_in_pipe, _ev_pipe, _rd_pipe) served by
instrument.py. A reply is "RA <status> <CMD> <values...>": the command's arguments echoed, then
the values it reads, <status> an EnumHardwareStatus number, an error text in {braces}.
Every value comes from the state the device keeps; moves end with EV events after a short delay,
and the RD port streams "SD" records (UInt32 id, UInt32 ms, 4-byte payload, little-endian).
"""
import os
import math
import struct
import time

from instrument import Device

SUCCESS, INVALID_COMMAND, INVALID_PARAMETER, OUT_OF_RANGE = 0, 3, 4, 8
# EV severities and codes as MileVia.MultiPortDevice reads them (EVEventSeverity, EVEventType)
SEV_ERROR, SEV_STATE_CHANGE = 1, 3
EV_MOTION_COMPLETED, EV_HOME_FAILED = 23, 40


class DeviceError(Exception):
    def __init__(self, status, text):
        Exception.__init__(self, text)
        self.status = status


def num(text):
    try:
        return float(text)
    except ValueError:
        raise DeviceError(INVALID_PARAMETER, "Bad number " + text)


def fmt(value):
    return "%f" % value


class IvisDevice(Device):
    """Dispatches "CMD a,b,c" to cmd_CMD(args) -> list of values; the reply echoes args.
    Queries ending in '?' (IDN?) go to the generic Device."""

    RD_EVERY_TICKS = 5
    FIRMWARE = "4.8.2"

    def __init__(self, name, ev, rd):
        Device.__init__(self, name, ev, rd)
        self.ticks = 0

    def command(self, line):
        parts = line.strip().split(None, 1)
        if not parts:
            return Device.command(self, line)
        name = parts[0]
        args = [a.strip() for a in parts[1].split(",")] if len(parts) > 1 else []
        handler = getattr(self, "cmd_" + name, None)
        if handler is None:
            if name.endswith("?"):
                return Device.command(self, line)
            return "RA %d %s {Unknown command %s}" % (INVALID_COMMAND, name, name)
        try:
            values = handler(args)
        except DeviceError as err:
            return "RA %d %s %s {%s}" % (err.status, name, ",".join(args), err)
        except (IndexError, ValueError):
            return "RA %d %s %s {Bad parameter}" % (INVALID_PARAMETER, name, ",".join(args))
        return ("RA %d %s %s" % (SUCCESS, name, ",".join(args + [str(v) for v in values]))).rstrip()

    def tick(self):
        self.ticks += 1
        self.step()
        if self.ticks % self.RD_EVERY_TICKS == 0:
            self.report()

    def step(self):
        pass

    def report(self):
        pass

    def record(self, record_id, payload):
        self.rd(b"SD" + struct.pack("<II", record_id, self.now_ms() & 0xFFFFFFFF) + payload)

    def cmd_EXIT(self, args):
        return []


class SystemDevice(IvisDevice):
    """Registers for PEEK/POKE; four DACs of two channels (0-5 V, 12 bit) whose outputs are wired
    back to ADC channels 0-7 (ADC channel = 2 * dac + dac channel)."""

    DEVICE_ID = 99
    DEVICE_TYPE = "SystemDevice"

    def __init__(self, name, ev, rd):
        IvisDevice.__init__(self, name, ev, rd)
        self.registers = {}
        self.dac = [0.0] * 8

    def cmd_PEEK(self, args):
        return [self.registers.get(int(args[0]), 0)]

    def cmd_POKE(self, args):
        self.registers[int(args[0])] = int(args[1])
        return []

    def cmd_WRITE_DAC(self, args):
        dac, channel, value, calibrated = int(args[0]), int(args[1]), num(args[2]), int(args[3])
        if not (0 <= dac < 4 and 0 <= channel < 2):
            raise DeviceError(OUT_OF_RANGE, "No DAC %d channel %d" % (dac, channel))
        volts = value if calibrated else value * 5.0 / 4095
        if not 0 <= volts <= 5.0:
            raise DeviceError(OUT_OF_RANGE, "DAC value out of range")
        self.dac[2 * dac + channel] = volts
        return []

    def cmd_READ_ADC(self, args):
        channel, calibrated = int(args[0]), int(args[1])
        if not 0 <= channel < len(self.dac):
            raise DeviceError(OUT_OF_RANGE, "No ADC channel %d" % channel)
        volts = self.dac[channel]
        return [fmt(volts) if calibrated else int(round(volts * 4095 / 5.0))]


class Motor(object):
    def __init__(self):
        self.speed = {}
        self.accel = {}
        self.decel = {}
        self.position = 0.0
        self.target = 0.0
        self.steps_per_mm = 2500.0
        self.stepping_mode = 1
        self.currents = {}          # (running 1 / holding 0) -> percent
        self.min_limit = -100000.0
        self.max_limit = 100000.0
        self.override = 0
        self.homed = False
        self.move = None            # (start_time, from, to, end_time, done_caption)


class MotorDevice(IvisDevice):
    """Motors 0-11; mask bit n is motor n and its events are captioned "Motor<n+1> ...".
    A move takes distance / speed seconds (0.1 s to 1 s); its end gives "Motor<n+1> motionDone".
    HOME_MOTOR drives the masked motors to 0 and ends with "homeDone", or with a "homeTimeout"
    error while a masked motor has its limit sensors overridden (the home sensor is then unseen)."""

    DEVICE_ID = 100
    DEVICE_TYPE = "MotorDevice"

    MOTORS = 12

    def __init__(self, name, ev, rd):
        IvisDevice.__init__(self, name, ev, rd)
        self.reset()
        self.homing = None          # (end_time, mask, ok)

    def reset(self):
        self.motors = [Motor() for _ in range(self.MOTORS)]

    def motor(self, text):
        n = int(text)
        if not 0 <= n < self.MOTORS:
            raise DeviceError(INVALID_PARAMETER, "No motor %d" % n)
        return self.motors[n]

    def masked(self, text):
        mask = int(text)
        if mask <= 0 or mask >> self.MOTORS:
            raise DeviceError(INVALID_PARAMETER, "Bad motor mask %d" % mask)
        return [n for n in range(self.MOTORS) if mask & (1 << n)]

    def now_position(self, m, now):
        if m.move is None:
            return m.position
        t0, p0, p1, t1, _ = m.move
        return p0 + (p1 - p0) * (min(1.0, (now - t0) / (t1 - t0)) if t1 > t0 else 1.0)

    def start_move(self, n, target, caption):
        m = self.motors[n]
        now = time.time()
        m.position = self.now_position(m, now)
        speed = m.speed.get(1) or m.speed.get(0) or 1000.0
        duration = min(1.0, max(0.1, abs(target - m.position) / abs(speed)))
        m.move = (now, m.position, target, now + duration, caption)

    def step(self):
        now = time.time()
        for n, m in enumerate(self.motors):
            if m.move is not None and now >= m.move[3]:
                m.position, caption = m.move[2], m.move[4]
                m.move = None
                if caption:
                    self.ev(EV_MOTION_COMPLETED, SEV_STATE_CHANGE, "Motor%d %s" % (n + 1, caption), "success")
        if self.homing is not None and now >= self.homing[0]:
            _, mask, ok = self.homing
            self.homing = None
            if ok:
                self.ev(EV_MOTION_COMPLETED, SEV_STATE_CHANGE, "homeDone", "mask %d" % mask)
            else:
                self.ev(EV_HOME_FAILED, SEV_ERROR, "homeTimeout", "mask %d" % mask)

    def profile(self, table, args):
        m = self.motor(args[0])
        if len(args) > 2:
            table(m)[int(args[1])] = num(args[2])
            return []
        return [fmt(table(m).get(int(args[1]), 0.0))]

    def cmd_SET_VELOCITY(self, args):
        if num(args[2]) <= 0:
            raise DeviceError(OUT_OF_RANGE, "Velocity must be positive")
        return self.profile(lambda m: m.speed, args)

    def cmd_GET_VELOCITY(self, args):
        return self.profile(lambda m: m.speed, args)

    def cmd_SET_ACCELERATION(self, args):
        return self.profile(lambda m: m.accel, args)

    cmd_GET_ACCELERATION = cmd_SET_ACCELERATION

    def cmd_SET_DECELERATION(self, args):
        return self.profile(lambda m: m.decel, args)

    cmd_GET_DECELERATION = cmd_SET_DECELERATION

    def cmd_SET_STEPS_PER_MM(self, args):
        self.motor(args[0]).steps_per_mm = num(args[1])
        return []

    def cmd_GET_STEPS_PER_MM(self, args):
        m = self.motor(args[0])
        return [fmt(m.steps_per_mm), fmt(m.steps_per_mm)]

    def cmd_SET_STEPPING_MODE(self, args):
        self.motor(args[0]).stepping_mode = int(args[1])
        return []

    def cmd_GET_STEPPING_MODE(self, args):
        return [self.motor(args[0]).stepping_mode]

    def set_target(self, args, relative):
        m = self.motor(args[0])
        steps = num(args[1])
        target = (self.now_position(m, time.time()) + steps) if relative else steps
        if not m.override and not m.min_limit <= target <= m.max_limit:
            raise DeviceError(OUT_OF_RANGE, "Target outside motor limits")
        m.target = target
        return []

    def cmd_SET_REL_POSITION(self, args):
        return self.set_target(args, True)

    def cmd_SET_ABS_POSITION(self, args):
        return self.set_target(args, False)

    def cmd_GET_POSITION(self, args):
        m = self.motor(args[0])
        p = self.now_position(m, time.time())
        return [fmt(p / m.steps_per_mm), int(round(p))]

    def cmd_START_MOTOR(self, args):
        n = int(args[0])
        self.motor(n)
        self.start_move(n, self.motors[n].target, "motionDone")
        return []

    def cmd_START_MOTORS(self, args):
        for n in self.masked(args[0]):
            self.start_move(n, self.motors[n].target, "motionDone")
        return []

    def cmd_START_MOTOR_SCAN(self, args):
        # count moves of steps each, ms_delay apart, run here as one move of steps * count
        n, steps, ms_delay, count = int(args[0]), num(args[1]), num(args[2]), int(args[3])
        m = self.motor(n)
        m.target = self.now_position(m, time.time()) + steps * count
        return self.cmd_START_MOTOR(args)

    def cmd_STOP_MOTOR(self, args):
        now = time.time()
        for n in self.masked(args[0]):
            m = self.motors[n]
            if m.move is not None:
                m.position = m.target = self.now_position(m, now)
                m.move = (now, m.position, m.position, now, "motionDone")
        return []

    def cmd_HOME_MOTOR(self, args):
        mask = int(args[0])
        motors = self.masked(args[0])
        ok = not any(self.motors[n].override for n in motors)
        for n in motors:
            self.start_move(n, 0.0, None)
            self.motors[n].target = 0.0
            self.motors[n].homed = ok
        self.homing = (max(self.motors[n].move[3] for n in motors) + (0 if ok else 0.5), mask, ok)
        return []

    def cmd_GET_STATE(self, args):
        return [1 if self.motor(args[0]).move is not None else 0]

    def cmd_GET_HOME_SENSOR_VALUE(self, args):
        m = self.motor(args[0])
        at_home = m.homed and m.move is None and round(m.position) == 0
        return ["H" if at_home else "C"]

    def cmd_CLEAR_ERRORS(self, args):
        return []

    def cmd_SET_CURRENT(self, args):
        value = num(args[2])
        if not 0 <= value <= 100:
            raise DeviceError(OUT_OF_RANGE, "Current percent out of range")
        self.motor(args[0]).currents[int(args[1])] = value
        return []

    def cmd_GET_CURRENT(self, args):
        return [fmt(self.motor(args[0]).currents.get(int(args[1]), 0.0))]

    def cmd_SET_MOTOR_MIN_MAX_LIMITS(self, args):
        m = self.motor(args[0])
        low, high = num(args[1]), num(args[2])
        if low > high:
            raise DeviceError(INVALID_PARAMETER, "Min above max")
        m.min_limit, m.max_limit = low, high
        return []

    def cmd_GET_MOTOR_MIN_MAX_LIMITS(self, args):
        m = self.motor(args[0])
        return [fmt(m.min_limit), fmt(m.max_limit)]

    def cmd_SET_OVERRIDE_LIMIT_SENSORS(self, args):
        self.motor(args[0]).override = int(args[1])
        return []

    def cmd_RESET_MOTORS_TO_FACTORY(self, args):
        self.reset()
        return []


class DAIO(IvisDevice):
    """Digital bits, LED enables and power levels, power strip, and a door held shut by its lock:
    locking closes it (door flag 0), unlocking lets it open (flag 1). The RD stream carries the flag."""

    DEVICE_ID = 101
    DEVICE_TYPE = "DAIO"

    def __init__(self, name, ev, rd):
        IvisDevice.__init__(self, name, ev, rd)
        self.bits = {}
        self.leds = {}
        self.led_power = {}
        self.power_strip = 0
        self.door_locked = 0

    def door_flag(self):
        return 0 if self.door_locked else 1

    def report(self):
        self.record(0, struct.pack("<i", self.door_flag()))

    def cmd_SET_BIT(self, args):
        bit, state = int(args[0]), int(args[1])
        if not 0 <= bit < 32:
            raise DeviceError(OUT_OF_RANGE, "No bit %d" % bit)
        self.bits[bit] = state
        return []

    def cmd_GET_BIT(self, args):
        bit = int(args[0])
        if not 0 <= bit < 32:
            raise DeviceError(OUT_OF_RANGE, "No bit %d" % bit)
        return [self.bits.get(bit, 0)]

    def cmd_SET_PWR_STRIP_EN(self, args):
        self.power_strip = int(args[0])
        return []

    def cmd_SET_LIGHT_ENABLE(self, args):
        self.leds[int(args[0])] = int(args[1])
        return []

    def cmd_SET_LIGHT_PWR_LEVEL(self, args):
        dac, level = int(args[0]), num(args[1])
        if not 0 <= dac < 3:
            raise DeviceError(OUT_OF_RANGE, "No LED DAC %d" % dac)
        self.led_power[dac] = level
        return []

    def cmd_SET_DOOR_LOCK_EN(self, args):
        self.door_locked = int(args[0])
        self.report()
        return []

    def cmd_GET_DOOR_STATUS(self, args):
        return [self.door_flag()]


class Temperature(IvisDevice):
    """Heater whose temperature moves toward the set point while enabled and back toward ambient
    when not; a 10 kOhm NTC thermistor (beta 3950) in a divider read by a 12-bit ADC."""

    DEVICE_ID = 102
    DEVICE_TYPE = "Temperature"

    AMBIENT = 22.0
    RD_EVERY_TICKS = 1

    def __init__(self, name, ev, rd):
        IvisDevice.__init__(self, name, ev, rd)
        self.enabled = 0
        self.set_point = self.AMBIENT
        self.temperature = self.AMBIENT

    def step(self):
        goal = self.set_point if self.enabled else self.AMBIENT
        self.temperature += (goal - self.temperature) * 0.2

    def report(self):
        self.record(0, struct.pack("<f", self.temperature))

    def cmd_SET_ENABLE(self, args):
        self.enabled = int(args[0])
        return []

    def cmd_GET_ENABLE(self, args):
        return [self.enabled]

    def cmd_SET_TEMP_SETPOINT(self, args):
        value = num(args[0])
        if not 0 <= value <= 100:
            raise DeviceError(OUT_OF_RANGE, "Set point out of range")
        self.set_point = value
        return []

    def cmd_GET_TEMP_SETPOINT(self, args):
        return [fmt(self.set_point)]

    def cmd_GET_TEMP(self, args):
        return [fmt(self.temperature)]

    def cmd_READ_THERMISTOR(self, args):
        kelvin = self.temperature + 273.15
        r = 10000.0 * math.exp(3950.0 * (1.0 / kelvin - 1.0 / 298.15))
        return [int(round(4095 * r / (r + 10000.0)))]


class XRay(IvisDevice):
    """X-ray source: kV and uA set points (raw, or calibrated through slope/offset), enable,
    solenoid, fan. Interlock register (RD stream): key 0x4, side 0x1000, back 0x2000,
    thermal 0x4000, filter wheel 0x8000 closed unless the setting IVIS_XRAY_OPEN names them
    open (e.g. "key,side"); door 0x800 while the solenoid holds it; armed 0x400 while enabled. The tube emits only while enabled with all interlocks closed."""

    DEVICE_ID = 104
    DEVICE_TYPE = "XRay"

    KEY, DOOR, ARMED, SIDE, BACK, THERMAL, FILTER = 0x4, 0x800, 0x400, 0x1000, 0x2000, 0x4000, 0x8000
    COMPLETE = KEY | DOOR | SIDE | BACK | THERMAL | FILTER

    def __init__(self, name, ev, rd):
        IvisDevice.__init__(self, name, ev, rd)
        self.raw = {"V": 0.0, "I": 0.0}
        self.cal = {"V": (1.0, 0.0), "I": (1.0, 0.0)}
        self.enabled = 0
        self.solenoid = 0
        switches = {"key": self.KEY, "side": self.SIDE, "back": self.BACK, "thermal": self.THERMAL, "filter": self.FILTER}
        opened = os.environ.get("IVIS_XRAY_OPEN", "").split(",")
        self.closed = sum(bit for name, bit in switches.items() if name not in opened)

    def register(self):
        reg = self.closed
        if self.solenoid:
            reg |= self.DOOR
        if self.enabled:
            reg |= self.ARMED
        return reg

    def emitting(self):
        return self.enabled and (self.register() & self.COMPLETE) == self.COMPLETE

    def report(self):
        self.record(0, struct.pack("<i", self.register()))

    def set_value(self, key, args):
        value, calibrated = num(args[0]), int(args[1])
        slope, offset = self.cal[key]
        self.raw[key] = (value - offset) / slope if calibrated else value
        return []

    def get_value(self, key, args):
        slope, offset = self.cal[key]
        value = self.raw[key] * slope + offset if int(args[0]) else self.raw[key]
        return [int(round(value))]

    def set_cal(self, key, args):
        slope = num(args[0])
        if slope == 0:
            raise DeviceError(INVALID_PARAMETER, "Zero slope")
        self.cal[key] = (slope, num(args[1]))
        return []

    def cmd_SET_VOLTAGE(self, args):
        return self.set_value("V", args)

    def cmd_SET_CURRENT(self, args):
        return self.set_value("I", args)

    def cmd_GET_VOLTAGE(self, args):
        return self.get_value("V", args)

    def cmd_GET_CURRENT(self, args):
        return self.get_value("I", args)

    def cmd_SET_VOLTAGE_CAL(self, args):
        return self.set_cal("V", args)

    def cmd_SET_CURRENT_CAL(self, args):
        return self.set_cal("I", args)

    def cmd_SET_ENABLE_XRAY(self, args):
        self.enabled = int(args[0])
        self.report()
        return []

    def cmd_SET_SOLENOID(self, args):
        self.solenoid = int(args[0])
        self.report()
        return []

    def cmd_GET_STATUS(self, args):
        return [1 if self.emitting() else 0]

    def cmd_GET_FAN_STATUS(self, args):
        return [1 if self.enabled else 0]

    def bit(self, mask):
        return [1 if self.register() & mask else 0]

    def cmd_GET_INTERLOCK_STATUS(self, args):
        return [1 if (self.register() & self.COMPLETE) == self.COMPLETE else 0]

    def cmd_GET_KEY_STATUS(self, args):
        return self.bit(self.KEY)

    def cmd_GET_DOOR_STATUS(self, args):
        return self.bit(self.DOOR)

    def cmd_GET_SIDE_DOOR_STATUS(self, args):
        return self.bit(self.SIDE)

    def cmd_GET_BACK_DOOR_STATUS(self, args):
        return self.bit(self.BACK)

    def cmd_GET_THERMAL_SW_STATUS(self, args):
        return self.bit(self.THERMAL)

    def cmd_GET_FILTER_SW_STATUS(self, args):
        return self.bit(self.FILTER)

    def cmd_GET_DISARM_STATUS(self, args):
        return [0 if self.enabled else 1]


DEVICES = {"SystemDevice": SystemDevice, "MotorDevice": MotorDevice, "DAIO": DAIO,
           "Temperature": Temperature, "XRay": XRay}
