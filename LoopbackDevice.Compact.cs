/*
 * Creates, reuses or deletes a single root-enumerated network adapter that runs the Windows
 * built-in loopback driver, and reports each outcome as an anonymous object serialized to JSON. A
 * role selection first sets three shared static fields: the label, the root enumerator name and an
 * optional fixed instance id. Every later step reads those fields, so SelectRole must run before
 * FindOwned, Install or Remove. FindOwned scans network-class devices and returns the one owned
 * instance or null, throwing on any conflict, and both Install and Remove start from its answer.
 * The console entry point and the two session methods are the only callers, and the session
 * methods serialize their work through one lock because the role fields are shared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

internal static class LoopbackDevice {
    /// <summary>
    /// Root enumerator names for the two roles; an owned device's instance id has the form
    /// ROOT\&lt;name&gt;\&lt;suffix&gt;.
    /// </summary>
    private const string Fma21Root = "GARSAZA_ALLSTAR_FMA21";
    private const string RmsRoot = "GARSAZA_ALLSTAR_RMS";
    /// <summary>
    /// The RMS role accepts only this one instance id, so an RMS adapter always has a predictable
    /// identity.
    /// </summary>
    private const string RmsInstance = @"ROOT\GARSAZA_ALLSTAR_RMS\0000";
    /// <summary>
    /// Network adapter setup class: device lists are built for it, and the INF's class must equal
    /// it.
    /// </summary>
    private static readonly Guid NetClass = new Guid("4d36e972-e325-11ce-bfc1-08002be10318");
    /// <summary>
    /// Value the SetupAPI list functions return on failure; it is compared after every list
    /// creation.
    /// </summary>
    private static readonly IntPtr Invalid = new IntPtr(-1);
    /// <summary>
    /// Role state, defaulting to the FMA21 role; SelectRole overwrites all three together. A null
    /// ExactInstance means any single suffix under RootName is accepted.
    /// </summary>
    private static string Label = "Allstar FMA21 Virtual";
    private static string RootName = "GARSAZA_ALLSTAR_FMA21";
    private static string ExactInstance = null;
    private static readonly object SessionGate = new object();
    private const uint FriendlyNameProperty = 0x0000000C;
    private const uint DifRemove = 0x00000005;
    private const uint RemoveDeviceGlobal = 0x00000001;

    /// <summary>
    /// Size must be set, as NewInfo does, before any call that fills this element.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfo { public uint Size; public Guid Class; public uint DevInst; public UIntPtr Reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceInstallParameters {
        public uint Size, Flags, FlagsEx;
        public IntPtr Parent, MessageHandler, MessageContext, FileQueue;
        public UIntPtr ClassInstallReserved;
        public uint Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DriverPath;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct ClassInstallHeader { public uint Size, Function; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RemoveDeviceParameters { public ClassInstallHeader Header; public uint Scope, HardwareProfile; }

    /// <summary>
    /// SetLastError is set on every import so Check and the callers can read the failing call's
    /// error code.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr SetupDiGetClassDevsW(ref Guid guid, string enumerator, IntPtr parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref DeviceInfo info);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref DeviceInfo info, uint property, out uint kind, byte[] data, uint size, out uint required);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref DeviceInfo info, StringBuilder id, uint size, out uint required);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiGetINFClassW(string path, out Guid guid, StringBuilder name, uint size, out uint required);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid guid, IntPtr parent);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiCreateDeviceInfoW(IntPtr set, string name, ref Guid guid, string description, IntPtr parent, uint flags, ref DeviceInfo info);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiOpenDeviceInfoW(IntPtr set, string id, IntPtr parent, uint flags, ref DeviceInfo info);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiSetDeviceRegistryPropertyW(IntPtr set, ref DeviceInfo info, uint property, byte[] data, uint size);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiCallClassInstaller(uint function, IntPtr set, ref DeviceInfo info);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiSetClassInstallParamsW(IntPtr set, ref DeviceInfo info, ref RemoveDeviceParameters parameters, uint size);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool SetupDiGetDeviceInstallParamsW(IntPtr set, ref DeviceInfo info, ref DeviceInstallParameters parameters);
    [DllImport("newdev.dll", SetLastError = true)] private static extern bool DiInstallDevice(IntPtr parent, IntPtr set, ref DeviceInfo info, IntPtr driver, uint flags, [MarshalAs(UnmanagedType.Bool)] out bool reboot);

    private static DeviceInfo NewInfo() { return new DeviceInfo { Size = (uint)Marshal.SizeOf(typeof(DeviceInfo)) }; }
    /// <summary>
    /// Turns a false result into a Win32Exception whose message carries the operation, the system
    /// text and the code in hex, e.g. error 2 ends with "(0x00000002)".
    /// </summary>
    private static void Check(bool value, string operation) {
        if (!value) {
            int error = Marshal.GetLastWin32Error();
            throw new Win32Exception(error, operation + ": " + new Win32Exception(error).Message + " (0x" + error.ToString("X8") + ")");
        }
    }
    /// <summary>
    /// Decodes the first "required" bytes as UTF-16 and trims trailing nulls, so inner nulls of a
    /// multi-string stay as separators. Any failure returns an empty string instead of throwing, so
    /// a missing property simply compares unequal.
    /// </summary>
    private static string Property(IntPtr set, ref DeviceInfo info, uint property) {
        uint kind, required; byte[] data = new byte[8192];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref info, property, out kind, data, (uint)data.Length, out required)) return "";
        return Encoding.Unicode.GetString(data, 0, (int)required).TrimEnd('\0');
    }
    /// <summary>
    /// Unlike Property, a failed read throws, because every caller needs a real id.
    /// </summary>
    private static string Instance(IntPtr set, ref DeviceInfo info) {
        uint required; var id = new StringBuilder(1024);
        Check(SetupDiGetDeviceInstanceIdW(set, ref info, id, (uint)id.Capacity, out required), "Read device instance");
        return id.ToString();
    }
    /// <summary>
    /// The byte count includes one terminating null, e.g. "ab" becomes 6 bytes.
    /// </summary>
    private static void SetText(IntPtr set, ref DeviceInfo info, uint property, string text) {
        var data = Encoding.Unicode.GetBytes(text + "\0");
        Check(SetupDiSetDeviceRegistryPropertyW(set, ref info, property, data, (uint)data.Length), "Set owned device property");
    }
    /// <summary>
    /// Accepts ROOT\&lt;RootName&gt;\&lt;suffix&gt; with a non-empty suffix that has no further
    /// separators, and for RMS only the fixed id, ignoring case. ROOT\&lt;RootName&gt;\0000 passes;
    /// ROOT\&lt;RootName&gt;\ and ROOT\&lt;RootName&gt;\0\1 fail.
    /// </summary>
    private static bool IsExpectedOwnedInstance(string id) {
        if (id == null) return false;
        string prefix = @"ROOT\" + RootName + @"\";
        if (!id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
        string number = id.Substring(prefix.Length);
        if (number.Length == 0 || number.IndexOf('\\') >= 0 || number.IndexOf('/') >= 0) return false;
        return ExactInstance == null || id.Equals(ExactInstance, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Splits the multi-string on nulls and is true when any entry equals *MSLOOP ignoring case; an
    /// empty string yields one empty entry and false.
    /// </summary>
    private static bool HasLoopbackHardware(string hardware) {
        return hardware != null && Array.Find(hardware.Split(new[] {'\0'}), item => item.Equals("*MSLOOP", StringComparison.OrdinalIgnoreCase)) != null;
    }

    /// <summary>
    /// Returns null when no owned adapter exists, otherwise its single instance id; every conflict
    /// throws rather than being skipped.
    /// </summary>
    private static string FindOwned() {
        Guid net = NetClass;
        IntPtr set = SetupDiGetClassDevsW(ref net, null, IntPtr.Zero, 0);
        if (set == Invalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        string owned = null;
        try {
            for (uint index = 0; ; index++) {
                DeviceInfo info = NewInfo();
                if (!SetupDiEnumDeviceInfo(set, index, ref info)) {
                    // Error 259 ends the scan; any other enumeration failure is thrown.
                    if (Marshal.GetLastWin32Error() == 259) break;
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                string id = Instance(set, ref info);
                // Only the prefix is tested here, so malformed ids under the owned root reach the
                // stricter checks below instead of being skipped.
                bool isOwned = id.StartsWith(@"ROOT\" + RootName + @"\", StringComparison.OrdinalIgnoreCase);
                if (!isOwned) {
                    // A foreign device already carrying the role label aborts the scan, so two
                    // devices never end up sharing the label.
                    if (Property(set, ref info, FriendlyNameProperty) == Label)
                        throw new InvalidOperationException("The Allstar adapter label is already used by another device.");
                    continue;
                }
                // For RMS, any other instance under the owned root throws rather than being
                // ignored or removed.
                if (ExactInstance != null && !id.Equals(ExactInstance, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("An unexpected owned RMS instance was preserved: " + id);
                if (!IsExpectedOwnedInstance(id))
                    throw new InvalidOperationException("An unexpected owned adapter identity was preserved: " + id);
                // An owned id must also carry the loopback hardware id; otherwise it is treated as
                // a label conflict.
                string hardware = Property(set, ref info, 0x00000001);
                if (!HasLoopbackHardware(hardware))
                    throw new InvalidOperationException("The Allstar adapter label is already used by another device.");
                // A second match throws, so a non-null result always means exactly one owned
                // adapter.
                if (owned != null) throw new InvalidOperationException("More than one owned Allstar adapter exists.");
                owned = id;
            }
            return owned;
        } finally { SetupDiDestroyDeviceInfoList(set); }
    }
    /// <summary>
    /// FindOwned runs before the administrator check, so conflicts are reported even without
    /// elevation. An existing owned adapter only has its friendly name rewritten and is reported as
    /// "existing"; otherwise a new device is created and installed.
    /// </summary>
    private static object Install(string inf) {
        string owned = FindOwned();
        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Administrator approval is required to create the adapter.");
        if (owned != null) {
            // A fresh list is opened by instance id because FindOwned destroyed its own list.
            Guid net = NetClass; IntPtr set = SetupDiCreateDeviceInfoList(ref net, IntPtr.Zero); if (set == Invalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            try { DeviceInfo info = NewInfo(); Check(SetupDiOpenDeviceInfoW(set, owned, IntPtr.Zero, 0, ref info), "Open owned adapter"); SetText(set, ref info, FriendlyNameProperty, Label); }
            finally { SetupDiDestroyDeviceInfoList(set); }
            return new { status = "existing", pnp_instance_id = owned, label = Label, need_reboot = false };
        }
        // The INF must declare the network class, or nothing is created.
        Guid guid; uint needed; var className = new StringBuilder(256);
        Check(SetupDiGetINFClassW(inf, out guid, className, (uint)className.Capacity, out needed), "Read inbox loopback INF");
        if (guid != NetClass) throw new InvalidOperationException("Unexpected driver class.");
        IntPtr createdSet = SetupDiCreateDeviceInfoList(ref guid, IntPtr.Zero); if (createdSet == Invalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        DeviceInfo device = NewInfo(); bool cleanup = false, registered = false;
        try {
            // With no fixed id, the root name is passed with flag 1 so a numbered instance under
            // it is generated; for RMS the full fixed id is passed with flag 0 and checked right
            // after.
            Check(SetupDiCreateDeviceInfoW(createdSet, ExactInstance ?? RootName, ref guid, Label, IntPtr.Zero, ExactInstance == null ? 1u : 0u, ref device), "Create owned loopback element");
            if (ExactInstance != null && !Instance(createdSet, ref device).Equals(ExactInstance, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The RMS device identity did not match the fixed owned instance.");
            // The double null ends a multi-string list holding one hardware id, which is what
            // later lets HasLoopbackHardware accept the device.
            var loopback = Encoding.Unicode.GetBytes("*MSLOOP\0\0");
            Check(SetupDiSetDeviceRegistryPropertyW(createdSet, ref device, 0x00000001, loopback, (uint)loopback.Length), "Set inbox hardware ID");
            // After registration succeeds, registered makes the finally block remove the device if
            // the driver step throws.
            Check(SetupDiCallClassInstaller(25, createdSet, ref device), "Register owned loopback device");
            registered = true;
            bool reboot; Check(DiInstallDevice(IntPtr.Zero, createdSet, ref device, IntPtr.Zero, 0, out reboot), "Install inbox driver on owned device");
            // Set once the driver is installed, so a later failure in SetText or Instance leaves
            // the installed device in place.
            cleanup = true;
            SetText(createdSet, ref device, FriendlyNameProperty, Label);
            return new { status = "created", pnp_instance_id = Instance(createdSet, ref device), label = Label, need_reboot = reboot };
        } finally {
            // Removal runs only when the device is registered but its driver install did not
            // finish; its result is ignored.
            if (registered && !cleanup) SetupDiCallClassInstaller(DifRemove, createdSet, ref device);
            SetupDiDestroyDeviceInfoList(createdSet);
        }
    }
    /// <summary>
    /// Unlike Install, the administrator check comes first, so without elevation no device scan
    /// happens.
    /// </summary>
    private static object Remove() {
        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Administrator approval is required to remove the owned adapter.");
        string owned = FindOwned();
        string family = RootName == RmsRoot ? "rms" : "apparatus";
        // With nothing to remove, the answer is "absent" and the reboot need is reported as known
        // and false.
        if (owned == null) return new { status = "absent", pnp_instance_id = (string)null, role = family, need_reboot = (bool?)false, need_reboot_known = true };
        Guid net = NetClass; IntPtr set = SetupDiCreateDeviceInfoList(ref net, IntPtr.Zero); if (set == Invalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        try {
            // The device is reopened and rechecked before deletion: class, identical id, id form
            // and hardware id must all still match the scan.
            DeviceInfo info = NewInfo(); Check(SetupDiOpenDeviceInfoW(set, owned, IntPtr.Zero, 0, ref info), "Open owned adapter for removal");
            string currentInstance = Instance(set, ref info);
            if (info.Class != NetClass || !currentInstance.Equals(owned, StringComparison.OrdinalIgnoreCase)
                || !IsExpectedOwnedInstance(currentInstance) || !HasLoopbackHardware(Property(set, ref info, 0x00000001)))
                throw new InvalidOperationException("The owned adapter identity changed; the device was preserved.");
            // Removal is requested with global scope and hardware profile 0.
            RemoveDeviceParameters remove = new RemoveDeviceParameters();
            remove.Header.Size = (uint)Marshal.SizeOf(typeof(ClassInstallHeader));
            remove.Header.Function = DifRemove;
            remove.Scope = RemoveDeviceGlobal;
            remove.HardwareProfile = 0;
            Check(SetupDiSetClassInstallParamsW(set, ref info, ref remove, (uint)Marshal.SizeOf(typeof(RemoveDeviceParameters))), "Set owned adapter removal scope");
            Check(SetupDiCallClassInstaller(DifRemove, set, ref info), "Remove owned adapter");
            // If reading the parameters after removal fails, need_reboot is null and
            // need_reboot_known is false; otherwise it is true when either bit of 0x180 is set.
            DeviceInstallParameters status = new DeviceInstallParameters();
            status.Size = (uint)Marshal.SizeOf(typeof(DeviceInstallParameters)); status.DriverPath = "";
            bool loaded = SetupDiGetDeviceInstallParamsW(set, ref info, ref status);
            bool? rebootRequired = loaded ? (bool?)((status.Flags & 0x00000180) != 0) : (bool?)null;
            return new { status = "removed", pnp_instance_id = owned, role = family, need_reboot = rebootRequired, need_reboot_known = loaded };
        } finally { SetupDiDestroyDeviceInfoList(set); }
    }
    /// <summary>
    /// Accepts one operation, optionally with --rms before or after it. {"--install"} gives install
    /// without RMS; {"--rms","--remove"} gives remove with RMS; {"--rms","--rms"} fails because the
    /// operation resolves to "--rms".
    /// </summary>
    private static string ParseOperation(string[] args, out bool rms) {
        rms = Array.IndexOf(args, "--rms") >= 0;
        if ((rms && args.Length != 2) || (!rms && args.Length != 1))
            throw new ArgumentException("Use --probe, --install or --remove, optionally followed by --rms.");
        string operation = args[0] == "--rms" ? args[1] : args[0];
        if (operation != "--probe" && operation != "--install" && operation != "--remove")
            throw new ArgumentException("Use --probe, --install or --remove, optionally followed by --rms.");
        return operation;
    }
    /// <summary>
    /// All three role fields change together so the label, root and fixed id never mix roles.
    /// </summary>
    private static void SelectRole(bool rms) {
        Label = rms ? "Allstar RMS Virtual" : "Allstar FMA21 Virtual";
        RootName = rms ? RmsRoot : Fma21Root;
        ExactInstance = rms ? RmsInstance : null;
    }
    /// <summary>
    /// The INF path is built under the Windows directory and must exist, even for a probe.
    /// </summary>
    private static string InboxInf() {
        string inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", "netloop.inf");
        if (!File.Exists(inf)) throw new FileNotFoundException("The Microsoft inbox loopback driver is unavailable.", inf);
        return inf;
    }
    /// <summary>
    /// The lock covers role selection and the whole operation. The result is round-tripped through
    /// a dictionary to add a role key, which install results lack and remove results already hold
    /// with the same value. Exceptions reach the caller, unlike in Main.
    /// </summary>
    private static string SessionJson(bool rms, bool remove) {
        lock (SessionGate) {
            SelectRole(rms);
            object result = remove ? Remove() : Install(InboxInf()); JavaScriptSerializer json = new JavaScriptSerializer();
            var values = json.Deserialize<Dictionary<string, object>>(json.Serialize(result));
            values["role"] = rms ? "rms" : "apparatus";
            return json.Serialize(values);
        }
    }
    /// <summary>
    /// In-process entry points that return the same JSON as the console, plus the role key.
    /// </summary>
    internal static string SessionInstallJson(bool rms) { return SessionJson(rms, false); }
    internal static string SessionRemoveJson(bool rms) { return SessionJson(rms, true); }

    /// <summary>
    /// Writes JSON to standard output and returns 0, or writes only the exception message to
    /// standard error and returns 1; UTF-8 is set without a byte-order mark.
    /// </summary>
    private static int Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            bool rms;
            string operation = ParseOperation(args, out rms);
            SelectRole(rms);
            // Removal needs no INF, so it runs before InboxInf.
            if (operation == "--remove") { Console.WriteLine(new JavaScriptSerializer().Serialize(Remove())); return 0; }
            string inf = InboxInf();
            // A probe reports the INF path and the owned instance from FindOwned, without an
            // administrator check.
            object result = operation == "--install" ? Install(inf) : new { status = "probe", inf, owned_instance = FindOwned() };
            Console.WriteLine(new JavaScriptSerializer().Serialize(result)); return 0;
        } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }
}
