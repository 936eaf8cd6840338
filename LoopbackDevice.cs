/*
 * Creates, finds or removes one root-enumerated loopback network adapter per role through
 * SetupAPI, and returns each result as an anonymous object that callers serialize to JSON.
 * SelectRole must run first, because it sets the static Label, RootName and ExactInstance fields
 * that FindOwned, IsExpectedOwnedInstance, Install and Remove all read. FindOwned scans every
 * network-class device, throws on any conflict over the label or the owned root, and yields at
 * most one owned instance ID. Install reuses that instance or builds a new one from netloop.inf,
 * while Remove reopens it, checks its identity again and uninstalls it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;

internal static class LoopbackDevice
{
    /// <summary>
    /// Mirrors the SetupAPI device info record, whose Size must be set before any call, so every
    /// instance comes from NewInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceInfo
    {
        public uint Size;
        public Guid Class;
        public uint DevInst;
        public UIntPtr Reserved;
    }

    /// <summary>
    /// Mirrors the install parameters record that Remove reads after uninstalling; DriverPath is
    /// marshalled inline as 260 characters and counts toward the size stored in Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DeviceInstallParameters
    {
        public uint Size;
        public uint Flags;
        public uint FlagsEx;
        public IntPtr Parent;
        public IntPtr MessageHandler;
        public IntPtr MessageContext;
        public IntPtr FileQueue;
        public UIntPtr ClassInstallReserved;
        public uint Reserved;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DriverPath;
    }
    /// <summary>
    /// Header at the start of class-install parameters; its Size holds only the header's own size,
    /// not the size of the whole record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ClassInstallHeader
    {
        public uint Size;
        public uint Function;
    }
    /// <summary>
    /// Removal parameters handed to SetupDiSetClassInstallParamsW before the remove call, with
    /// Scope and HardwareProfile following the header in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RemoveDeviceParameters
    {
        public ClassInstallHeader Header;
        public uint Scope;
        public uint HardwareProfile;
    }
    /// <summary>
    /// Enumerator names for the two roles; owned devices have instance IDs of the form
    /// ROOT\&lt;name&gt;\&lt;suffix&gt;.
    /// </summary>
    private const string Fma21Root = "GARSAZA_ALLSTAR_FMA21";
    private const string RmsRoot = "GARSAZA_ALLSTAR_RMS";
    /// <summary>
    /// The RMS role is pinned to this single instance ID, while the FMA21 role accepts any one
    /// suffix.
    /// </summary>
    private const string RmsInstance = @"ROOT\GARSAZA_ALLSTAR_RMS\0000";
    private const uint FriendlyNameProperty = 12;
    private const uint DifRemove = 5;
    private const uint RemoveDeviceGlobal = 1;
    /// <summary>
    /// Role state shared by all methods: the defaults describe the FMA21 role, and SelectRole
    /// overwrites all three fields together. ExactInstance stays null unless the RMS role is
    /// selected.
    /// </summary>
    private static string Label = "Allstar FMA21 Virtual";
    private static string RootName = Fma21Root;
    private static string ExactInstance = null;
    private static readonly Guid NetClass = new Guid("4d36e972-e325-11ce-bfc1-08002be10318");
    /// <summary>
    /// Failure value returned by SetupDiGetClassDevsW and SetupDiCreateDeviceInfoList, compared
    /// after each of those calls.
    /// </summary>
    private static readonly IntPtr Invalid = new IntPtr(-1);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(ref Guid guid, string enumerator, IntPtr parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref DeviceInfo info);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr set, ref DeviceInfo info, uint property, out uint kind, byte[] data, uint size, out uint required);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceIdW(IntPtr set, ref DeviceInfo info, StringBuilder id, uint size, out uint required);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetINFClassW(string path, out Guid guid, StringBuilder name, uint size, out uint required);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid guid, IntPtr parent);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiCreateDeviceInfoW(IntPtr set, string name, ref Guid guid, string description, IntPtr parent, uint flags, ref DeviceInfo info);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiOpenDeviceInfoW(IntPtr set, string id, IntPtr parent, uint flags, ref DeviceInfo info);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiSetDeviceRegistryPropertyW(IntPtr set, ref DeviceInfo info, uint property, byte[] data, uint size);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(uint function, IntPtr set, ref DeviceInfo info);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiSetClassInstallParamsW(IntPtr set, ref DeviceInfo info, ref RemoveDeviceParameters parameters, uint size);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstallParamsW(IntPtr set, ref DeviceInfo info, ref DeviceInstallParameters parameters);
    [DllImport("newdev.dll", SetLastError = true)]
    private static extern bool DiInstallDevice(IntPtr parent, IntPtr set, ref DeviceInfo info, IntPtr driver, uint flags, [MarshalAs(UnmanagedType.Bool)] out bool reboot);
    private static DeviceInfo NewInfo()
    {
        return new DeviceInfo { Size = (uint)Marshal.SizeOf(typeof(DeviceInfo)) };
    }
    /// <summary>
    /// Turns a false SetupAPI result into a Win32Exception whose message joins the operation name,
    /// the system text and the code in eight hex digits, so error 5 ends in "(0x00000005)".
    /// </summary>
    private static void Check(bool value, string operation)
    {
        if (!value)
        {
            // Read at once, before any other call can overwrite the thread's last error.
            int e = Marshal.GetLastWin32Error();
            throw new Win32Exception(e, operation + ": " + new Win32Exception(e).Message + " (0x" + e.ToString("X8") + ")");
        }
    }
    /// <summary>
    /// Reads a registry property into an 8 KB buffer and decodes it as UTF-16 up to the byte count
    /// reported in needed. Any failure, including a value larger than the buffer, yields an empty
    /// string, so callers treat a missing property as no match.
    /// </summary>
    private static string Property(IntPtr set, ref DeviceInfo info, uint property)
    {
        uint kind;
        uint needed;
        byte[] buffer = new byte[8192];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref info, property, out kind, buffer, (uint)buffer.Length, out needed))
        {
            return "";
        }
        // For a multi-string such as hardware IDs only the trailing nulls are removed; the inner
        // separators stay so HasLoopbackHardware can split on them.
        return Encoding.Unicode.GetString(buffer, 0, (int)needed).TrimEnd('\0');
    }
    /// <summary>
    /// Unlike Property, a failed read of the instance ID throws instead of returning an empty
    /// value.
    /// </summary>
    private static string Instance(IntPtr set, ref DeviceInfo info)
    {
        uint needed;
        var id = new StringBuilder(1024);
        Check(SetupDiGetDeviceInstanceIdW(set, ref info, id, (uint)id.Capacity, out needed), "Read device instance");
        return id.ToString();
    }
    private static void SetText(IntPtr set, ref DeviceInfo info, uint property, string text)
    {
        // The terminating null is part of the stored value, so the byte count includes it: the
        // 21-character default label becomes 44 bytes.
        byte[] data = Encoding.Unicode.GetBytes(text + "\0");
        Check(SetupDiSetDeviceRegistryPropertyW(set, ref info, property, data, (uint)data.Length), "Set owned device property");
    }
    /// <summary>
    /// Accepts only ROOT\&lt;RootName&gt;\&lt;suffix&gt;, matched without regard to case, where the
    /// suffix is non-empty and contains no slash; in the RMS role the ID must also equal
    /// ExactInstance. For FMA21, ROOT\GARSAZA_ALLSTAR_FMA21\0001 passes, but a suffix such as
    /// 0000\x fails.
    /// </summary>
    private static bool IsExpectedOwnedInstance(string id)
    {
        if (id == null) { return false; }
        string prefix = "ROOT\\" + RootName + "\\";
        if (!id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { return false; }
        string suffix = id.Substring(prefix.Length);
        if (suffix.Length == 0 || suffix.IndexOf('\\') >= 0 || suffix.IndexOf('/') >= 0) { return false; }
        if (ExactInstance != null && !id.Equals(ExactInstance, StringComparison.OrdinalIgnoreCase)) { return false; }
        return true;
    }
    /// <summary>
    /// Splits the multi-string at nulls and requires *MSLOOP as a whole entry in any letter case,
    /// so an entry like *MSLOOP2 does not match and an empty string gives false.
    /// </summary>
    private static bool HasLoopbackHardware(string hardware)
    {
        if (hardware == null) { return false; }
        return Array.Find(hardware.Split('\0'), delegate(string item)
        {
            return item.Equals("*MSLOOP", StringComparison.OrdinalIgnoreCase);
        }) != null;
    }
    /// <summary>
    /// Walks every network-class device and returns the single owned instance ID, or null when
    /// there is none. Devices outside the owned root matter only if they carry this role's label,
    /// while devices under the root must pass the identity checks and carry the loopback hardware
    /// ID. Every conflict throws, so callers never act on an ambiguous state.
    /// </summary>
    private static string FindOwned()
    {
        Guid netClass = NetClass;
        IntPtr list = SetupDiGetClassDevsW(ref netClass, null, IntPtr.Zero, 0);
        if (list == Invalid) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
        string owned = null;
        try
        {
            for (uint index = 0; ; index++)
            {
                DeviceInfo device = NewInfo();
                if (!SetupDiEnumDeviceInfo(list, index, ref device))
                {
                    int e = Marshal.GetLastWin32Error();
                    // Error 259 is treated as the end of the list; any other enumeration error
                    // stops the scan with an exception.
                    if (e == 259) { break; }
                    throw new Win32Exception(e);
                }
                string id = Instance(list, ref device);
                // Only a prefix test; the stricter suffix and exact-instance checks come next.
                bool ownedInstance = id.StartsWith("ROOT\\" + RootName + "\\", StringComparison.OrdinalIgnoreCase);
                if (!ownedInstance)
                {
                    // Exact, case-sensitive comparison: a foreign device that already uses this
                    // role's label blocks probe, install and remove alike.
                    if (Property(list, ref device, FriendlyNameProperty) == Label)
                    {
                        throw new InvalidOperationException("The Allstar adapter label is already used by another device.");
                    }
                    continue;
                }
                // In the RMS role, any other instance under the root, such as a 0001 suffix, fails
                // here with its own message before the general shape check runs.
                if (ExactInstance != null && !id.Equals(ExactInstance, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("An unexpected owned RMS instance was preserved: " + id);
                }
                if (!IsExpectedOwnedInstance(id))
                {
                    throw new InvalidOperationException("An unexpected owned adapter identity was preserved: " + id);
                }
                string hardware = Property(list, ref device, 1);
                if (!HasLoopbackHardware(hardware))
                {
                    throw new InvalidOperationException("The Allstar adapter label is already used by another device.");
                }
                // Two valid owned devices would make the target ambiguous, so the scan refuses
                // rather than choosing one.
                if (owned != null) { throw new InvalidOperationException("More than one owned Allstar adapter exists."); }
                owned = id;
            }
            return owned;
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(list);
        }
    }
    /// <summary>
    /// The scan runs before the administrator check, so a label or identity conflict is reported
    /// even without elevation.
    /// </summary>
    private static object Install(string inf)
    {
        string existing = FindOwned();
        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) { throw new UnauthorizedAccessException("Administrator approval is required to create the adapter."); }
        // An existing owned adapter is kept, and only its friendly name is rewritten to the
        // current label; need_reboot is always false on this path.
        if (existing != null)
        {
            Guid ownedClass = NetClass;
            IntPtr ownedList = SetupDiCreateDeviceInfoList(ref ownedClass, IntPtr.Zero);
            if (ownedList == Invalid) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
            try
            {
                DeviceInfo device = NewInfo();
                Check(SetupDiOpenDeviceInfoW(ownedList, existing, IntPtr.Zero, 0, ref device), "Open owned adapter");
                SetText(ownedList, ref device, FriendlyNameProperty, Label);
            }
            finally { SetupDiDestroyDeviceInfoList(ownedList); }
            return new { status = "existing", pnp_instance_id = existing, label = Label, need_reboot = false };
        }
        Guid guid;
        uint needed;
        var name = new StringBuilder(256);
        // Only an INF of the network class is accepted, and the new device list is created for
        // that same class.
        Check(SetupDiGetINFClassW(inf, out guid, name, (uint)name.Capacity, out needed), "Read inbox loopback INF");
        if (guid != NetClass) { throw new InvalidOperationException("Unexpected driver class."); }
        IntPtr list = SetupDiCreateDeviceInfoList(ref guid, IntPtr.Zero);
        if (list == Invalid) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
        var newDevice = NewInfo();
        bool created = false;
        bool installed = false;
        try
        {
            // FMA21 passes the root name with flag 1 and lets SetupAPI pick the suffix; RMS passes
            // the full fixed ID with flag 0, and the next check confirms the created ID is exactly
            // that one.
            Check(SetupDiCreateDeviceInfoW(list, ExactInstance ?? RootName, ref guid, Label, IntPtr.Zero, ExactInstance == null ? 1u : 0u, ref newDevice), "Create owned loopback element");
            if (ExactInstance != null && !Instance(list, ref newDevice).Equals(ExactInstance, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The RMS device identity did not match the fixed owned instance.");
            }
            // A double null ends the multi-string hardware ID list; this entry is what the later
            // loopback-hardware checks look for.
            byte[] hw = Encoding.Unicode.GetBytes("*MSLOOP\0\0");
            Check(SetupDiSetDeviceRegistryPropertyW(list, ref newDevice, 1, hw, (uint)hw.Length), "Set inbox hardware ID");
            // Once registered, the device exists in the system, so created records that a failed
            // driver install must clean it up.
            Check(SetupDiCallClassInstaller(25, list, ref newDevice), "Register owned loopback device");
            created = true;
            bool reboot;
            Check(DiInstallDevice(IntPtr.Zero, list, ref newDevice, IntPtr.Zero, 0, out reboot), "Install inbox driver on owned device");
            installed = true;
            SetText(list, ref newDevice, FriendlyNameProperty, Label);
            return new { status = "created", pnp_instance_id = Instance(list, ref newDevice), label = Label, need_reboot = reboot };
        }
        finally
        {
            // Removes a device that was registered but never got its driver, so no half-installed
            // owned adapter remains; the result is ignored so the original exception propagates.
            if (created && !installed) { SetupDiCallClassInstaller(DifRemove, list, ref newDevice); }
            SetupDiDestroyDeviceInfoList(list);
        }
    }
    /// <summary>
    /// Unlike Install, this checks for elevation before scanning, and treats a missing owned
    /// adapter as success with status "absent".
    /// </summary>
    private static object Remove()
    {
        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
        {
            throw new UnauthorizedAccessException("Administrator approval is required to remove the owned adapter.");
        }
        string id = FindOwned();
        string role = RootName == RmsRoot ? "rms" : "apparatus";
        if (id == null)
        {
            return new { status = "absent", pnp_instance_id = (string)null, role = role, need_reboot = (bool?)false, need_reboot_known = true };
        }
        Guid netClass = NetClass;
        IntPtr list = SetupDiCreateDeviceInfoList(ref netClass, IntPtr.Zero);
        if (list == Invalid) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
        try
        {
            var device = NewInfo();
            Check(SetupDiOpenDeviceInfoW(list, id, IntPtr.Zero, 0, ref device), "Open owned adapter for removal");
            string openedIdentity = Instance(list, ref device);
            // After reopening by ID, the class, the exact ID, the owned-root shape and the
            // loopback hardware must all still match; otherwise the device is left in place.
            if (device.Class != NetClass || !openedIdentity.Equals(id, StringComparison.OrdinalIgnoreCase) || !IsExpectedOwnedInstance(openedIdentity) || !HasLoopbackHardware(Property(list, ref device, 1)))
            {
                throw new InvalidOperationException("The owned adapter identity changed; the device was preserved.");
            }
            var parameters = new RemoveDeviceParameters();
            // Size covers the header alone, while the size passed to the call covers the whole
            // removal record.
            parameters.Header.Size = (uint)Marshal.SizeOf(typeof(ClassInstallHeader));
            parameters.Header.Function = DifRemove;
            parameters.Scope = RemoveDeviceGlobal;
            parameters.HardwareProfile = 0;
            Check(SetupDiSetClassInstallParamsW(list, ref device, ref parameters, (uint)Marshal.SizeOf(typeof(RemoveDeviceParameters))), "Set owned adapter removal scope");
            Check(SetupDiCallClassInstaller(DifRemove, list, ref device), "Remove owned adapter");
            var install = new DeviceInstallParameters();
            install.Size = (uint)Marshal.SizeOf(typeof(DeviceInstallParameters));
            install.DriverPath = "";
            // Install parameters are read after removal to learn whether a restart is pending, by
            // testing bits 0x180 of Flags; if the read fails, need_reboot is null and
            // need_reboot_known is false.
            bool hasState = SetupDiGetDeviceInstallParamsW(list, ref device, ref install);
            bool? needsReboot = hasState ? ((install.Flags & 0x180) != 0) : (bool?)null;
            return new { status = "removed", pnp_instance_id = id, role = role, need_reboot = needsReboot, need_reboot_known = hasState };
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(list);
        }
    }
    /// <summary>
    /// Accepts exactly one operation, with --rms allowed before or after it, so "--rms --remove"
    /// gives "--remove" with rms true. Any other argument count or word throws ArgumentException,
    /// which Main turns into exit code 1.
    /// </summary>
    private static string ParseOperation(string[] args, out bool rms)
    {
        rms = Array.IndexOf(args, "--rms") >= 0;
        if (rms && args.Length != 2 || !rms && args.Length != 1) { throw new ArgumentException("Use --probe, --install or --remove, optionally followed by --rms."); }
        string operation = (args[0] == "--rms") ? args[1] : args[0];
        if (operation != "--probe" && operation != "--install" && operation != "--remove") { throw new ArgumentException("Use --probe, --install or --remove, optionally followed by --rms."); }
        return operation;
    }
    private static void SelectRole(bool rms)
    {
        Label = rms ? "Allstar RMS Virtual" : "Allstar FMA21 Virtual";
        RootName = rms ? RmsRoot : Fma21Root;
        ExactInstance = rms ? RmsInstance : null;
    }
    /// <summary>
    /// Resolves netloop.inf in the INF folder under the Windows directory and throws
    /// FileNotFoundException if it is absent.
    /// </summary>
    private static string InboxInf()
    {
        string inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF", "netloop.inf");
        if (!File.Exists(inf))
        {
            throw new FileNotFoundException("The Microsoft inbox loopback driver is unavailable.", inf);
        }
        return inf;
    }
    /// <summary>
    /// Serializes in-process calls, because SelectRole rewrites static role fields that Install and
    /// Remove read throughout their run.
    /// </summary>
    private static readonly object SessionGate = new object();
    private static string SessionJson(bool rms, bool remove)
    {
        lock (SessionGate)
        {
            SelectRole(rms);
            object value = remove ? Remove() : Install(InboxInf());
            var serializer = new JavaScriptSerializer();
            // Round-trips the anonymous result through a dictionary so a role entry can be added;
            // Remove already returns a role, which is overwritten with the same text.
            var item = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(serializer.Serialize(value));
            item["role"] = rms ? "rms" : "apparatus";
            return serializer.Serialize(item);
        }
    }
    /// <summary>
    /// Entry points for other code in the process; each returns JSON and lets exceptions reach the
    /// caller, unlike Main.
    /// </summary>
    internal static string SessionInstallJson(bool rms)
    {
        return SessionJson(rms, false);
    }
    internal static string SessionRemoveJson(bool rms)
    {
        return SessionJson(rms, true);
    }
    private static int Main(string[] args)
    {
        // UTF-8 without a byte order mark, so the JSON on standard output starts with no BOM.
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            bool rms;
            string operation = ParseOperation(args, out rms);
            SelectRole(rms);
            // Remove does not need the INF, so it runs before InboxInf; probe and install both
            // fail if the INF is missing.
            if (operation == "--remove")
            {
                Console.WriteLine(new JavaScriptSerializer().Serialize(Remove()));
                return 0;
            }
            string inf = InboxInf();
            // Probe only scans and needs no administrator rights, reporting the INF path and the
            // owned ID, or null when there is none.
            var result = (operation == "--install") ? Install(inf) : new { status = "probe", inf = inf, owned_instance = FindOwned() };
            Console.WriteLine(new JavaScriptSerializer().Serialize(result));
            return 0;
        }
        catch (Exception ex)
        {
            // Every failure, including argument errors and scan conflicts, writes only its message
            // to standard error and exits with 1.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
