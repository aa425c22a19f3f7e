/*
 * Lets an After Effects script panel keep mouse-wheel scrolling for itself. The process first
 * relaunches itself hidden in watch mode. It then finds the single AfterFX window with the given
 * title, tags it with a window property and installs a mouse hook. The script and the bridge
 * exchange data only through files in a per-session temp folder: the script rewrites request.json
 * with the card rectangle and panel size, and the bridge publishes state.json with the summed
 * wheel delta. A 50 ms timer ends the message loop once the window, its property, its owner or the
 * request goes away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class CaveWheelBridge {
  static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
  delegate bool EnumProc(IntPtr window, IntPtr param);
  [StructLayout(LayoutKind.Sequential)] internal struct Point { public int X, Y; }
  /// <summary>
  /// Sequential layout mirrors the native record the hook receives, and Data carries the wheel
  /// delta in its high 16 bits.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct MouseData { public Point Point; public uint Data, Flags, Time; public UIntPtr Extra; }
  [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }
  delegate IntPtr MouseProc(int code, IntPtr message, IntPtr data);
  [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc callback, IntPtr param);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr window, StringBuilder text, int length);
  [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
  [DllImport("user32.dll")] static extern bool IsWindow(IntPtr window);
  [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
  [DllImport("user32.dll")] static extern bool IsWindowEnabled(IntPtr window);
  [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point point);
  [DllImport("user32.dll")] static extern bool IsChild(IntPtr parent, IntPtr child);
  [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr window, ref Point point);
  [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr window, out Rect rect);
  [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr context);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetProp(IntPtr window, string name, IntPtr value);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetProp(IntPtr window, string name);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr RemoveProp(IntPtr window, string name);
  [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int type, MouseProc callback, IntPtr module, uint thread);
  [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
  [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string module);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern uint GetLongPathName(string path, StringBuilder buffer, uint length);

  /// <summary>
  /// This is the watched window and the id of the process that owned it when found; if a different
  /// process owns the handle later, the bridge ends.
  /// </summary>
  static IntPtr target;
  static uint owner;
  static IntPtr hook;
  /// <summary>
  /// property is CAVE_Wheel_ plus the session, and it is set on target while the bridge runs.
  /// </summary>
  static string folder, session, property;
  /// <summary>
  /// The card rectangle from the request, in the same logical units as clientWidth and
  /// clientHeight.
  /// </summary>
  static int left, top, right, bottom;
  static double clientWidth, clientHeight;
  /// <summary>
  /// total is the summed signed wheel delta, and written is the total last published; written
  /// starts at long.MinValue so no real total counts as already written.
  /// </summary>
  static long total, written = long.MinValue;
  static bool scrollable;
  /// <summary>
  /// The last write time of request.json; OnMouse stops swallowing once it is two seconds old.
  /// </summary>
  static DateTime heartbeat = DateTime.MinValue;
  static DateTime published = DateTime.MinValue;
  /// <summary>
  /// Kept in a static field so the delegate handed to SetWindowsHookEx is not collected while
  /// native code still calls it.
  /// </summary>
  static readonly MouseProc Callback = OnMouse;

  [STAThread] static int Main(string[] args) {
    try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch (EntryPointNotFoundException) {}
    // Exit code 2 means bad arguments; the expected arguments are a mode, the window title, the
    // folder and the session.
    if (args.Length != 4 || (args[0] != "--launch" && args[0] != "--watch")) return 2;
    session = args[3]; if (!Regex.IsMatch(session, "^[0-9_]{1,50}$")) return 2;
    folder = CanonicalDirectory(args[2]);
    var temp = CanonicalDirectory(Path.Combine(Path.GetTempPath(), "cave_custom_wheel_" + session));
    // The folder is accepted only if it is the canonical temp folder for this session, compared
    // without a trailing backslash and ignoring case; for example, session 12_3 needs the temp
    // path plus cave_custom_wheel_12_3.
    if (!string.Equals(folder.TrimEnd('\\'), temp.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) || !Directory.Exists(folder)) return 2;

    if (args[0] == "--launch") {
      // Launch mode only spawns a hidden watch-mode copy and returns 0 at once, so the caller
      // never waits on the bridge.
      var info = new ProcessStartInfo(Application.ExecutablePath, "--watch " + Quote(args[1]) + " " + Quote(folder) + " " + session) { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
      Process.Start(info);
      return 0;
    }
    var completed = false; Exception failure = null;
    try {
      // Find the exact, unique After Effects host for this UI window.
      EnumProc callback = null; var matches = 0;
      // Up to 40 passes run 50 ms apart, about two seconds in all, and the search stops at the
      // first pass that finds any match.
      for (var attempt = 0; attempt < 40 && matches == 0; attempt++) {
        if (callback == null) callback = (window, param) => {
          var text = new StringBuilder(512); GetWindowText(window, text, text.Capacity);
          if (text.ToString() != args[1]) return true;
          uint process; GetWindowThreadProcessId(window, out process);
          if (!string.Equals(Path.GetFileNameWithoutExtension(Process.GetProcessById((int)process).ProcessName), "AfterFX", StringComparison.OrdinalIgnoreCase)) return true;
          target = window; owner = process; matches++; return true;
        };
        EnumWindows(callback, IntPtr.Zero); if (matches == 0) Thread.Sleep(50);
      }
      // Two matches in one pass are refused, because the wheel could not be tied to one panel.
      if (matches != 1) throw new Exception("Script window is missing or ambiguous");
      property = "CAVE_Wheel_" + session;
      // The property also serves as a liveness flag, since the timer shuts down once it disappears
      // from the window.
      if (!SetProp(target, property, new IntPtr(1))) throw new Exception("Cannot bind script window");
      ReadRequest();
      // The hook is installed only after the first ReadRequest, so OnMouse starts with geometry in
      // place.
      hook = SetWindowsHookEx(14, Callback, GetModuleHandle(null), 0);
      if (hook == IntPtr.Zero) throw new Exception("Cannot start wheel bridge");
      // An empty error publishes ready as true with the starting total before any wheel input.
      WriteState("");
      using (var timer = new System.Windows.Forms.Timer { Interval = 50 }) {
        timer.Tick += delegate {
          // An IOException, such as a file held open by the script, skips one tick; any other
          // error is kept and rethrown after the loop so that it reaches state.json.
          try {
            uint current; GetWindowThreadProcessId(target, out current);
            // The loop ends normally when the window is destroyed, the handle's owner changes, the
            // property is removed, or ReadRequest reports stop, another session or a deleted
            // folder.
            if (!IsWindow(target) || current != owner || GetProp(target, property) == IntPtr.Zero || !ReadRequest()) { Application.ExitThread(); return; }
            // State is rewritten on a new total and otherwise at least once a second, so the
            // script can tell the bridge is alive.
            if (total != written || (DateTime.UtcNow - published).TotalSeconds > 1) WriteState("");
          } catch (IOException) { } catch (Exception error) { failure = error; Application.ExitThread(); }
        };
        timer.Start(); Application.Run(); if (failure != null) throw failure;
      }
      completed = true; return 0;
    } catch (Exception error) { try { WriteState(error.Message); } catch {} return 1; }
    finally {
      // Unhooking and removing the property happen on every exit, including failures.
      if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
      if (target != IntPtr.Zero && property != null) RemoveProp(target, property);
      // Files and folder are removed only after a normal end, so after an error state.json remains
      // for the script; the non-recursive delete leaves a folder that still holds other files.
      if (completed) foreach (var file in new[] { "request.json", "state.json", "state.tmp" }) try { File.Delete(Path.Combine(folder, file)); } catch {}
      if (completed) try { Directory.Delete(folder, false); } catch {}
    }
  }
  /// <summary>
  /// Embedded double quotes are dropped and a trailing backslash run is doubled so it cannot escape
  /// the closing quote; for example, C:\tmp\ becomes "C:\tmp\\".
  /// </summary>
  static string Quote(string value) { return "\"" + Regex.Replace(value.Replace("\"", ""), @"\\+$", "$0$0") + "\""; }
  static string CanonicalDirectory(string value) {
    // Resolve 8.3 short spellings before comparing paths.
    var full = Path.GetFullPath(value); var result = new StringBuilder(32768);
    var length = GetLongPathName(full, result, (uint)result.Capacity);
    // A zero result, for example for a path that does not exist, or a length that does not fit
    // falls back to the plain full path.
    return length > 0 && length < result.Capacity ? result.ToString() : full;
  }
  static bool ReadRequest() {
    var file = Path.Combine(folder, "request.json");
    // A file that cannot be read or parsed keeps the previous geometry and heartbeat, and the
    // result then rests only on the folder existing.
    try {
      var value = Json.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>;
      // A stop flag or another session's request makes the caller shut down.
      if (value == null || Convert.ToString(value["session"]) != session || Convert.ToBoolean(value["stop"])) return false;
      left = Convert.ToInt32(value["left"]); top = Convert.ToInt32(value["top"]);
      right = Convert.ToInt32(value["right"]); bottom = Convert.ToInt32(value["bottom"]);
      clientWidth = Convert.ToDouble(value["width"]); clientHeight = Convert.ToDouble(value["height"]);
      // An empty or inverted rectangle disables swallowing even when the request asks for
      // scrolling.
      scrollable = Convert.ToBoolean(value["scrollable"]) && right > left && bottom > top;
      // The heartbeat comes from the file's write time, so the script must keep rewriting the
      // request for scrolling to stay active.
      heartbeat = File.GetLastWriteTimeUtc(file);
    } catch (IOException) { } catch (ArgumentException) {}
    // Deleting the folder also acts as a stop signal.
    return Directory.Exists(folder);
  }
  static void WriteState(string error) {
    var tmp = Path.Combine(folder, "state.tmp"); var final = Path.Combine(folder, "state.json");
    using (var file = new StreamWriter(tmp, false, new UTF8Encoding(false))) file.Write(Json.Serialize(new { session, ready = error.Length == 0, total, error, pid = Process.GetCurrentProcess().Id }));
    // Writing state.tmp first and then replacing or moving it means readers never see a
    // half-written state.json.
    if (File.Exists(final)) File.Replace(tmp, final, null); else File.Move(tmp, final);
    written = total; published = DateTime.UtcNow;
  }
  static IntPtr OnMouse(int code, IntPtr message, IntPtr data) {
    // Only an actually focused, fresh, matching card may reserve wheel messages.
    if (code >= 0 && message.ToInt64() == 0x20A && scrollable && (DateTime.UtcNow - heartbeat).TotalSeconds < 2) {
      var value = (MouseData)Marshal.PtrToStructure(data, typeof(MouseData));
      var hovered = WindowFromPoint(value.Point); IntPtr foreground = GetForegroundWindow();
      uint processId; GetWindowThreadProcessId(foreground, out processId);
      // The foreground window must belong to the owning process, and the cursor must be over
      // target or one of its children.
      if (processId == owner && IsWindowVisible(target) && IsWindowEnabled(target) && (hovered == target || IsChild(target, hovered))) {
        // Client pixels are scaled to the request's logical size, so with area.Right 1500,
        // clientWidth 1000 and client.X 300, x is 200; Math.Max guards against a zero-sized area.
        var client = value.Point; ScreenToClient(target, ref client); Rect area; GetClientRect(target, out area);
        // Compare logical card and API points independently of the current monitor scale.
        double x = client.X * clientWidth / Math.Max(1, area.Right), y = client.Y * clientHeight / Math.Max(1, area.Bottom);
        // The rectangle is half-open, and the high word read as a signed short gives the delta, so
        // 0xFF88 adds -120.
        if (x >= left && x < right && y >= top && y < bottom) { total += (short)(value.Data >> 16); return new IntPtr(1); } // swallow the host message
      }
    }
    // Any message that fails a check is passed on unchanged.
    return CallNextHookEx(hook, code, message, data);
  }
}
