#!/usr/bin/env python3
"""Builds the bridge and the stand-ins, then runs the real exe under mono on them, as its caller does.
Needs an X display: xvfb-run -a python3 tests/run.py"""
import itertools, json, os, shutil, subprocess, sys, tempfile, time, traceback

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
STUBS = os.path.join(ROOT, "stubs")
EXE = os.path.join(ROOT, "bin", "Debug", "net48", "CaveWheelBridge.exe")
TITLE = "Cave Wheel"
WORK = tempfile.mkdtemp()
ENV = dict(os.environ, TMPDIR=WORK, LD_LIBRARY_PATH=STUBS)
ERROR = "Script window is missing or ambiguous"
numbers = itertools.count(100)
started, strays = [], []


def start(*command):
    process = subprocess.Popen(command, env=ENV)
    started.append(process)
    return process


def wait(check, limit=10):
    end = time.time() + limit
    while time.time() < end:
        result = check()
        if result:
            return result
        time.sleep(0.05)
    raise AssertionError("not within %s s" % limit)


def desktop(name):
    return os.path.join(ENV["USER32_DESKTOP"], str(name))


def write(path, text):
    # The bridge and the stand-in read these files at any time, so each is replaced whole.
    with open(path + ".new", "w") as file:
        file.write(text)
    os.replace(path + ".new", path)


def window(pid, parent=0, x=100, y=100, width=1500, height=900, title=TITLE, handle=None):
    handle = handle or next(numbers)
    write(desktop(handle), "%d %d 1 1 %d %d %d %d %s\n" % (pid, parent, x, y, width, height, title))
    return handle


def change(handle, field, value):
    # Changes one field of the window's first line and keeps its properties.
    lines = open(desktop(handle)).read().split("\n")
    first = lines[0].split(" ")
    first[field] = str(value)
    write(desktop(handle), "\n".join([" ".join(first)] + lines[1:]))


def turn(x, y):
    with open(desktop("input"), "a") as file:
        file.write("%d %d -120\n" % (x, y))


def delivered():
    return open(desktop("delivered")).read().splitlines() if os.path.exists(desktop("delivered")) else []


def alive(pid):
    try:
        return open("/proc/%d/stat" % pid).read().split(")")[-1].split()[0] != "Z"
    except OSError:
        return False


class Host:
    """A session folder with its request, and an AfterFX process with its window in the foreground."""

    def __init__(self, afterfx=True, title=TITLE):
        self.session = "%d_%d" % (os.getpid(), next(numbers))
        self.folder = os.path.join(WORK, "cave_custom_wheel_" + self.session)
        os.makedirs(self.folder)
        if afterfx:
            self.afterfx = start(os.path.join(STUBS, "AfterFX"))
            self.handle = window(self.afterfx.pid, title=title)
            write(desktop("foreground"), str(self.handle))
        self.request()

    def request(self, age=0, **changes):
        value = dict(session=self.session, stop=False, left=0, top=0, right=500, bottom=300, width=1000, height=600, scrollable=True)
        value.update(changes)
        path = os.path.join(self.folder, "request.json")
        write(path, json.dumps(value))
        os.utime(path, (time.time() - age,) * 2)

    def watch(self):
        return start("mono", EXE, "--watch", TITLE, self.folder, self.session)

    def state(self):
        try:
            return json.load(open(os.path.join(self.folder, "state.json")))
        except (OSError, ValueError):
            return None

    def ready(self):
        return wait(lambda: (self.state() or {}).get("ready") and self.state())


def test_refuses_bad_calls():
    folder = lambda session: os.path.join(WORK, "cave_custom_wheel_" + session)
    for session in ["1", "1a", "1" * 51]:
        os.makedirs(folder(session))
    for call in [["--launch", TITLE, folder("1")], ["--launch", TITLE, folder("1"), "1", "extra"],
                 ["--run", TITLE, folder("1"), "1"],
                 ["--launch", TITLE, folder("1a"), "1a"], ["--launch", TITLE, folder("1" * 51), "1" * 51],
                 ["--launch", TITLE, WORK, "1"], ["--launch", TITLE, folder("2"), "2"]]:
        assert subprocess.run(["mono", EXE] + call, env=ENV).returncode == 2, call
    for pid in filter(str.isdigit, os.listdir("/proc")):
        try:
            assert WORK not in open("/proc/%s/cmdline" % pid).read(), "a watcher started"
        except OSError:
            pass


def test_launch():
    host = Host(afterfx=False)
    launcher = start("mono", EXE, "--launch", TITLE, host.folder, host.session)
    assert launcher.wait(10) == 0 and host.state() is None
    state = wait(host.state)
    strays.append(state["pid"])
    assert state["pid"] != launcher.pid and state["ready"] is False and state["error"] == ERROR, state
    wait(lambda: not alive(state["pid"]))
    # A title that ends in a backslash reaches the watcher whole.
    host = Host(title=TITLE + "\\")
    assert start("mono", EXE, "--launch", TITLE + "\\", host.folder, host.session).wait(10) == 0
    strays.append(host.ready()["pid"])


def test_watch_and_publish():
    host = Host()
    watcher = host.watch()
    state = host.ready()
    assert state == dict(session=host.session, ready=True, total=0, error="", pid=watcher.pid), state
    path = os.path.join(host.folder, "state.json")
    published = os.stat(path).st_mtime_ns
    wait(lambda: os.stat(path).st_mtime_ns != published, 2)


def test_wheel_capture():
    host = Host()
    host.watch()
    host.ready()

    def taken(x, y):
        before, seen = wait(host.state)["total"], len(delivered())
        host.request()
        time.sleep(0.2)
        turn(x, y)
        wait(lambda: (host.state() or {}).get("total") == before - 120)
        assert len(delivered()) == seen

    def passed(x=400, y=250, **request):
        seen = len(delivered())
        host.request(**request)
        time.sleep(0.2)
        turn(x, y)
        wait(lambda: len(delivered()) == seen + 1)

    taken(400, 250)
    taken(400, 250)
    assert wait(host.state)["total"] == -240
    # At 150% the card's logical right 500 and bottom 300 are 750 and 450 physical pixels.
    taken(100 + 740, 100 + 440)
    passed(100 + 760, 250)
    passed(400, 100 + 460)
    window(host.afterfx.pid, host.handle, 150, 150, 200, 200)
    taken(200, 200)
    other = window(os.getpid(), x=300, y=200, width=300, height=200, title="Other")
    passed()
    os.remove(desktop(other))
    write(desktop("foreground"), str(window(os.getpid(), x=2000, title="Other")))
    passed()
    write(desktop("foreground"), str(host.handle))
    for field in (2, 3):
        change(host.handle, field, 0)
        passed()
        change(host.handle, field, 1)
    passed(age=3)
    passed(scrollable=False)
    passed(right=0)
    assert wait(host.state)["total"] == -480


def test_stop_and_clean_up():
    stops = {"stop": lambda host: host.request(stop=True),
             "another session": lambda host: host.request(session="0"),
             "AfterFX ended": lambda host: host.afterfx.kill() or host.afterfx.wait(),
             "property gone": lambda host: window(host.afterfx.pid, handle=host.handle)}
    for name, stop in stops.items():
        host = Host()
        watcher = host.watch()
        host.ready()
        stop(host)
        assert watcher.wait(10) == 0 and not os.path.exists(host.folder), name
        host.afterfx.kill()
        host.afterfx.wait()


def test_missing_or_ambiguous_window():
    def refused(host):
        assert host.watch().wait(15) == 1
        state = host.state()
        assert state["ready"] is False and state["error"] == ERROR, state
        assert sorted(os.listdir(host.folder)) == ["request.json", "state.json"]

    refused(Host(afterfx=False))
    window(os.getpid())
    refused(Host(afterfx=False))
    host = Host()
    window(host.afterfx.pid)
    refused(host)


if __name__ == "__main__":
    subprocess.run(["dotnet", "build", ROOT, "-nologo", "-v", "q"], check=True)
    subprocess.run(["gcc", "-shared", "-fPIC", "-pthread", "-o", os.path.join(STUBS, "libuser32.so"), os.path.join(STUBS, "user32.c")], check=True)
    subprocess.run(["gcc", "-o", os.path.join(STUBS, "AfterFX"), os.path.join(STUBS, "AfterFX.c")], check=True)
    passed = failed = 0
    for test in [test_refuses_bad_calls, test_launch, test_watch_and_publish, test_wheel_capture,
                 test_stop_and_clean_up, test_missing_or_ambiguous_window]:
        ENV["USER32_DESKTOP"] = tempfile.mkdtemp(dir=WORK)
        try:
            test()
            passed += 1
            print("PASS", test.__name__)
        except Exception:
            failed += 1
            print("FAIL", test.__name__)
            traceback.print_exc()
        finally:
            for process in started:
                process.kill()
                process.wait()
            for pid in strays:
                if alive(pid):
                    os.kill(pid, 9)
            del started[:], strays[:]
    shutil.rmtree(WORK, True)
    print("%d passed, %d failed" % (passed, failed))
    sys.exit(1 if failed else 0)
