/*
 * Runs as a Windows service that starts a Node-mode child process, hands it a DPAPI-sealed
 * wrapping key over stdin, and relays newline-delimited JSON between that child and local
 * named-pipe clients. The same executable can also register the service and act as a pipe client
 * that verifies the server before relaying. In service mode, OnStart launches the child and starts
 * readers for its stdout and stderr. It then waits up to two minutes for a ready message before
 * AcceptClients begins taking connections. Each connection gets a GUID id: client lines go to the
 * child tagged with that id, and replies are routed back through clients and written in order on
 * per-id task chains held in writes. Writes to the child's stdin are serialized by inputLock, and
 * the stopping flag keeps exits during OnStop from being treated as failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// Native SCM host. It owns the Electron service process and exposes only this
// service SID plus interactive/local-admin senders through the Windows pipe.
public sealed class MizanServiceHost : ServiceBase
{
    const string Name = "MizanService";
    const string PipeName = "Mizan.Station.v1";
    /// <summary>
    /// MaxLine caps one client or stderr line in characters, while MaxIpc caps backend stdout lines
    /// and the JSON length the serializer accepts.
    /// </summary>
    const int MaxLine = 4 * 1024 * 1024;
    const int MaxIpc = 64 * 1024 * 1024;
    /// <summary>
    /// Used as the pipe's instance limit; AcceptClients also turns away a connection once 15
    /// clients are tracked.
    /// </summary>
    const int MaxInstances = 16;
    
    // Named-pipe server identity APIs.
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint rights, bool inherit, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool WaitNamedPipe(string name, uint timeout);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern Microsoft.Win32.SafeHandles.SafePipeHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool QueryServiceStatusEx(IntPtr service, int level, out ServiceStatusProcess status, uint size, out uint needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern IntPtr CreateService(IntPtr manager, string name, string display, uint access, uint type, uint start, uint error, [MarshalAs(UnmanagedType.LPWStr)] string binary, string group, IntPtr tag, string dependencies, string account, string password);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool ChangeServiceConfig(IntPtr service, uint type, uint start, uint error, [MarshalAs(UnmanagedType.LPWStr)] string binary, string group, IntPtr tag, string dependencies, string account, string password, string display);
    
    // Shared framing and protected-secret helpers.
    static JavaScriptSerializer Json()
    {
        // A new serializer is built on each call, with MaxJsonLength raised to MaxIpc so backend
        // lines up to that size can deserialize, and nesting limited to 64 levels.
        return new JavaScriptSerializer { MaxJsonLength = MaxIpc, RecursionLimit = 64 };
    }

    static string Root
    {
        // Machine-wide application data folder; the Data, Logs and Setup paths used below all hang
        // off it.
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Mizan"); }
    }

    static string Install
    {
        // The host executable's own folder, from which both the child executable and the
        // registered binary path are resolved.
        get { return AppDomain.CurrentDomain.BaseDirectory; }
    }

    static SecurityIdentifier ServiceSid
    {
        // Translated afresh on every access; OnStart's identity check, the pipe owner and its
        // full-control rule all use this SID.
        get { return (SecurityIdentifier)new NTAccount("NT SERVICE", Name).Translate(typeof(SecurityIdentifier)); }
    }

    /// <summary>
    /// Reads one character at a time so the limit is enforced before a newline arrives. It strips
    /// \r, returns "" for an empty line so callers keep looping, and returns null only at end of
    /// stream with nothing buffered. An unterminated final line is still returned.
    /// </summary>
    static string ReadLine(TextReader reader, int limit = MaxLine)
    {
        StringBuilder b = new StringBuilder();
        int c;
        while ((c = reader.Read()) >= 0)
        {
            if (c == '\n') return b.ToString();
            if (c != '\r') b.Append((char)c);
            // Checked after appending, so a line of exactly limit characters passes; with limit 3,
            // "abcd" throws on its fourth character.
            if (b.Length > limit) throw new IOException("Service frame exceeds limit");
        }
        return b.Length == 0 ? null : b.ToString();
    }

    /// <summary>
    /// Returns a 32-byte key sealed with DPAPI in CurrentUser scope plus fixed entropy, so only the
    /// account that sealed it, the service account here, can unseal it on later starts.
    /// </summary>
    static byte[] WrappingKey()
    {
        string file = Path.Combine(Root, "Data", "secrets", "service-wrapping-key.dpapi");
        byte[] entropy = Encoding.UTF8.GetBytes("com.mizan.weighbridge.wrapping-key-v1");
        if (File.Exists(file))
        {
            byte[] sealed_ = File.ReadAllBytes(file);
            // Rejects oversized files before handing them to Unprotect; a key that unseals to any
            // length other than 32 is also refused.
            if (sealed_.Length > 8192) throw new IOException("Invalid service wrapping-key file");
            byte[] key = System.Security.Cryptography.ProtectedData.Unprotect(sealed_, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            if (key.Length != 32) throw new IOException("Invalid service wrapping key");
            return key;
        }
        byte[] random = new byte[32];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(random);
        byte[] sealedKey = System.Security.Cryptography.ProtectedData.Protect(random, entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        // The new key is written to a side file, flushed to disk and then moved into place, so the
        // final name never holds a partial write. A leftover side file is deleted first because
        // CreateNew would fail on it.
        string pending = file + ".pending";
        if (File.Exists(pending)) File.Delete(pending);
        using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(sealedKey, 0, sealedKey.Length);
            stream.Flush(true);
        }
        File.Move(pending, file);
        return random;
    }

    /// <summary>
    /// clients holds the live pipe for each connection id; writes holds the tail task of each id's
    /// write chain.
    /// </summary>
    readonly ConcurrentDictionary<string, NamedPipeServerStream> clients = new ConcurrentDictionary<string, NamedPipeServerStream>();
    readonly ConcurrentDictionary<string, Task> writes = new ConcurrentDictionary<string, Task>();
    readonly object inputLock = new object();
    /// <summary>
    /// Completed with true by the backend's ready line, or with false when its stdout ends first;
    /// OnStart blocks on it.
    /// </summary>
    readonly TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();
    Process backend;
    /// <summary>
    /// Set first in OnStop. The exit handler, ReadBackend and AcceptClients check it so shutdown is
    /// not reported as failure, and WriteBackend drops messages once it is set.
    /// </summary>
    volatile bool stopping;

    // SCM entry points.
    public MizanServiceHost()
    {
        ServiceName = Name;
        CanStop = true;
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        // The DPAPI key scope and the pipe owner both depend on this identity, so start is refused
        // under any other account.
        if (!WindowsIdentity.GetCurrent().User.Equals(ServiceSid))
            throw new UnauthorizedAccessException("Run under NT SERVICE\\MizanService");
        string exe = Path.Combine(Install, "Mizan.exe");
        string entry = Path.Combine(Install, "resources", "app.asar", "out", "main", "service.cjs");
        var start = new ProcessStartInfo(exe, "\"" + entry + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.Combine(Root, "Data")
        };
        start.StandardOutputEncoding = new UTF8Encoding(false);
        start.StandardErrorEncoding = new UTF8Encoding(false);
        // The child gets only the five variables set below; ELECTRON_RUN_AS_NODE makes the
        // Electron executable run the script as plain Node.
        start.EnvironmentVariables.Clear();
        start.EnvironmentVariables["SystemRoot"] = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        start.EnvironmentVariables["PATH"] = Environment.GetFolderPath(Environment.SpecialFolder.System);
        start.EnvironmentVariables["TEMP"] = Path.Combine(Root, "Data", "tmp");
        start.EnvironmentVariables["TMP"] = start.EnvironmentVariables["TEMP"];
        start.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
        backend = Process.Start(start);
        backend.EnableRaisingEvents = true;
        // Any backend exit that OnStop did not cause stops the service with exit code 1.
        backend.Exited += delegate { if (!stopping) { ExitCode = 1; Stop(); } };
        Task.Run(delegate { ReadBackend(); });
        Task.Run(delegate { string line; while ((line = ReadLine(backend.StandardError, MaxLine)) != null) Log(line); });
        // The first stdin line carries the key in base64 with the data root and owner-token path.
        // The local key copy is zeroed even if the write throws.
        byte[] key = WrappingKey();
        try { WriteBackend(new { wrappingKey = Convert.ToBase64String(key), dataRoot = Path.Combine(Root, "Data"), ownerToken = Path.Combine(Root, "Setup", "owner-token") }); }
        finally { Array.Clear(key, 0, key.Length); }
        // Extends the SCM start timeout to cover the 120-second wait. A timeout, or a false result
        // because stdout closed before ready, fails the start by throwing.
        RequestAdditionalTime(120000);
        if (!ready.Task.Wait(120000) || !ready.Task.Result) throw new IOException("Database service did not start");
        // Clients are accepted only after the backend reported ready, so no request reaches it
        // earlier.
        Task.Run(delegate { AcceptClients(); });
    }

    /// <summary>
    /// Crude size control: once the log passes 1 MiB it is deleted and restarted. Any error is
    /// swallowed so logging cannot stop the relay threads.
    /// </summary>
    void Log(string line)
    {
        try
        {
            string logs = Path.Combine(Root, "Logs", "service.log");
            if (File.Exists(logs) && new FileInfo(logs).Length > 1024 * 1024) File.Delete(logs);
            File.AppendAllText(logs, DateTime.UtcNow.ToString("o") + " " + line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Each value becomes one JSON line; the lock keeps lines written from different threads from
    /// interleaving on the child's stdin.
    /// </summary>
    void WriteBackend(object value)
    {
        lock (inputLock)
        {
            if (stopping) return;
            byte[] line = Encoding.UTF8.GetBytes(Json().Serialize(value) + "\n");
            backend.StandardInput.BaseStream.Write(line, 0, line.Length);
            backend.StandardInput.BaseStream.Flush();
        }
    }

    void Send(string id, string type, string message = null)
    {
        // Envelope types are open, request and close. For requests, message is the client's raw
        // line as a string, so the backend parses client JSON itself.
        WriteBackend(new { connection = id, type = type, message = message });
    }

    /// <summary>
    /// Each stdout line must be a JSON object: a ready key signals startup, while other lines name
    /// a connection and carry either close or message. Lines for ids no longer in clients are
    /// dropped.
    /// </summary>
    void ReadBackend()
    {
        try
        {
            string line;
            while ((line = ReadLine(backend.StandardOutput, MaxIpc)) != null)
            {
                var item = Json().Deserialize<Dictionary<string, object>>(line);
                if (item.ContainsKey("ready")) { ready.TrySetResult(true); continue; }
                // A line with no connection key, or a null id, throws. This ends the loop, is
                // logged, and through finally stops the service.
                string id = item["connection"] as string;
                NamedPipeServerStream client;
                if (!clients.TryGetValue(id, out client)) continue;
                // Each connection's writes and close run in order on its own chain, so a client
                // that stops reading holds up only its own replies, never this loop.
                Task queued = writes.GetOrAdd(id, Task.FromResult(true));
                // Close disposes the pipe only after every write already queued for that id has
                // run.
                if (item.ContainsKey("close")) writes[id] = queued.ContinueWith(delegate { client.Dispose(); });
                else
                {
                    // The message value is re-serialized to a single JSON line here, on the reader
                    // thread, before being queued.
                    byte[] data = Encoding.UTF8.GetBytes(Json().Serialize(item["message"]) + "\n");
                    writes[id] = queued.ContinueWith(delegate
                    {
                        // The lock orders writes on the pipe object; a failed write disposes the
                        // pipe, abandoning that connection.
                        try { lock (client) { client.Write(data, 0, data.Length); client.Flush(); } }
                        catch { client.Dispose(); }
                    });
                }
            }
        }
        catch (Exception ex) { Log("Backend protocol: " + ex.Message); }
        finally
        {
            // After ready this is a no-op; before ready it makes OnStart's wait return false.
            ready.TrySetResult(false);
            if (!stopping) { ExitCode = 1; Stop(); }
        }
    }

    void AcceptClients()
    {
        var acl = new PipeSecurity();
        // Inheritance is blocked and no inherited rules are kept, so only the rules added below
        // apply.
        acl.SetAccessRuleProtection(true, false);
        acl.SetOwner(ServiceSid);
        foreach (var sid in new[] { ServiceSid, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
            acl.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.FullControl, AccessControlType.Allow));
        // Interactive users may read and write data and attributes but get no right to change
        // permissions, take ownership or create instances.
        PipeAccessRights interactive = PipeAccessRights.ReadData | PipeAccessRights.WriteData |
            PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
            PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
            PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize;
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), interactive, AccessControlType.Allow));
        // An explicit deny for network logons, so remote callers cannot open the pipe even if they
        // hold an allowed group.
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        try
        {
            while (!stopping)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, MaxInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, acl);
                pipe.WaitForConnection();
                // The connection is accepted and then dropped, so with 15 tracked clients a 16th
                // caller sees a disconnect instead of waiting.
                if (clients.Count >= MaxInstances - 1) { pipe.Dispose(); continue; }
                // This random id is the only link between a pipe and the backend messages that
                // concern it.
                string id = Guid.NewGuid().ToString();
                clients[id] = pipe;
                // Open is sent before the reader task starts, so the backend always sees open
                // before any request for the id.
                Send(id, "open", null);
                Task.Run(delegate
                {
                    try
                    {
                        // leaveOpen is true because the finally block disposes the pipe itself.
                        using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 65536, true))
                        { string line; while ((line = ReadLine(reader)) != null) Send(id, "request", line); }
                    }
                    catch { }
                    finally
                    {
                        // The maps are cleared before disposal so ReadBackend drops late replies;
                        // close is then reported to the backend, and it is discarded if stopping
                        // is already set.
                        NamedPipeServerStream _;
                        clients.TryRemove(id, out _);
                        Task __;
                        writes.TryRemove(id, out __);
                        pipe.Dispose();
                        Send(id, "close", null);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // A failure outside shutdown stops the service; errors caused by OnStop disposing
            // pipes are ignored.
            if (!stopping) { Log(ex.Message); ExitCode = 1; Stop(); }
        }
    }

    protected override void OnStop()
    {
        // Set before disposing clients and closing stdin, so the resulting exits and read errors
        // are not treated as failures.
        stopping = true;
        foreach (var client in clients.Values) client.Dispose();
        try
        {
            if (backend != null && !backend.HasExited)
            {
                // Closing stdin is the backend's shutdown signal; it is killed if still running
                // after 10 seconds.
                backend.StandardInput.Close();
                if (!backend.WaitForExit(10000)) backend.Kill();
            }
        }
        catch { }
    }

    // Setup/installer interface: only elevated callers register the service.
    static void RegisterService()
    {
        // Requires an elevated caller, then creates the service or rewrites an existing one with
        // the same settings, so running it again refreshes the registration.
        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) throw new UnauthorizedAccessException("Administrator authorization is required");
        IntPtr manager = OpenSCManager(null, null, 0x0002 | 0x0001);
        if (manager == IntPtr.Zero) throw new IOException("Cannot configure service manager");
        try
        {
            // Quoted so a path with spaces stays one token; ConnectClient relies on this leading
            // quote when parsing ImagePath.
            string binary = "\"" + Path.Combine(Install, "MizanServiceHost.exe") + "\"";
            IntPtr service = OpenService(manager, Name, 0x0002);
            // Only error 1060 falls through to creating the service; any other open failure
            // aborts.
            if (service == IntPtr.Zero && Marshal.GetLastWin32Error() != 1060) throw new IOException("Cannot open service configuration");
            if (service == IntPtr.Zero)
            {
                service = CreateService(manager, Name, "Mizan protected station service", 0x0002, 0x00000010, 0x00000002, 0x00000001, binary, null, IntPtr.Zero, null, "NT SERVICE\\MizanService", null);
                if (service == IntPtr.Zero) throw new IOException("Cannot create virtual-account service");
            }
            else if (!ChangeServiceConfig(service, 0x00000010, 0x00000002, 0x00000001, binary, null, IntPtr.Zero, null, "NT SERVICE\\MizanService", null, "Mizan protected station service"))
            {
                CloseServiceHandle(service);
                throw new IOException("Cannot update virtual-account service");
            }
            CloseServiceHandle(service);
        }
        finally { CloseServiceHandle(manager); }
    }

    // Client verifies server identity: SCM-owned PID, registered service
    // and exact installed executable.
    static void VerifyServicePid(uint pid)
    {
        // Rejects a pipe server unless the registered service reports state 4 and its process id
        // equals the pid behind the pipe. This screens out another process that created the same
        // pipe name.
        IntPtr scm = OpenSCManager(null, null, 0x00000001);
        if (scm == IntPtr.Zero) throw new IOException("Cannot query service manager");
        try
        {
            IntPtr service = OpenService(scm, Name, 0x00000004);
            if (service == IntPtr.Zero) throw new IOException("Cannot query installed service");
            try
            {
                ServiceStatusProcess status;
                uint needed;
                if (!QueryServiceStatusEx(service, 0, out status, (uint)Marshal.SizeOf(typeof(ServiceStatusProcess)), out needed) || status.state != 4 || status.processId != pid)
                    throw new IOException("Pipe is not owned by the running SCM service");
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(scm); }
    }

    /// <summary>
    /// Opens the pipe by raw handle and checks the server before sending anything. Its pid must
    /// belong to the running service, and its image path must equal the registry ImagePath. After
    /// that it copies stdin to the pipe and the pipe to stdout.
    /// </summary>
    static void ConnectClient()
    {
        string endpoint = @"\\.\pipe\" + PipeName;
        if (!WaitNamedPipe(endpoint, 5000)) throw new IOException("Service pipe unavailable");
        // WaitNamedPipe allows up to 5 seconds for a free instance before the handle is opened.
        Microsoft.Win32.SafeHandles.SafePipeHandle handle = CreateFile(endpoint, 0x00120083, 0, IntPtr.Zero, 3, 0x40000000 | 0x00100000, IntPtr.Zero);
        if (handle.IsInvalid) { handle.Dispose(); throw new IOException("Service pipe access denied"); }
        // The handle is already connected, so the stream is wrapped as async and connected.
        using (var pipe = new NamedPipeClientStream(PipeDirection.InOut, true, true, handle))
        {
            uint pid;
            if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid)) throw new IOException("Cannot verify service endpoint");
            VerifyServicePid(pid);
            IntPtr process = OpenProcess(0x1000, false, pid);
            if (process == IntPtr.Zero) throw new IOException("Cannot inspect service endpoint");
            string actual;
            try
            {
                // The buffer holds 32768 characters; size goes in as capacity and comes back as
                // the written length.
                var path = new StringBuilder(32768);
                uint size = (uint)path.Capacity;
                if (!QueryFullProcessImageName(process, 0, path, ref size)) throw new IOException("Cannot inspect service binary");
                actual = path.ToString();
            }
            finally { CloseHandle(process); }
            string expected;
            using (var serviceKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + Name))
                expected = serviceKey == null ? null : serviceKey.GetValue("ImagePath") as string;
            if (expected == null || !expected.StartsWith("\"")) throw new IOException("Service registration is invalid");
            // Keeps the text between the first two quotes, so "\"C:\\X\\MizanServiceHost.exe\" -a"
            // yields C:\X\MizanServiceHost.exe. With no closing quote, Substring throws and Main
            // reports it.
            expected = expected.Substring(1, expected.IndexOf('"', 1) - 1);
            // Both sides are normalized to full paths and compared case-insensitively.
            if (!string.Equals(Path.GetFullPath(actual), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Untrusted service endpoint");
            // Stdin is copied on a background task, and the pipe is disposed when that copy ends
            // or fails.
            Task.Run(delegate
            {
                try { Console.OpenStandardInput().CopyTo(pipe); }
                catch { }
                finally { pipe.Dispose(); }
            });
            // Server output is copied on the calling thread until the pipe ends.
            pipe.CopyTo(Console.OpenStandardOutput());
        }
    }

    /// <summary>
    /// Exactly one recognized argument selects a tool mode; no arguments hands control to the SCM
    /// dispatcher. Any exception prints a message to stderr and returns 1.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            if (args.Length == 1 && args[0] == "--check") { Console.WriteLine("Mizan Windows service host v1"); return 0; }
            if (args.Length == 1 && args[0] == "--register") { RegisterService(); return 0; }
            if (args.Length == 1 && args[0] == "--connect") { ConnectClient(); return 0; }
            if (args.Length != 0) throw new ArgumentException("Unsupported host arguments");
            ServiceBase.Run(new MizanServiceHost());
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Mizan service host: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Field order mirrors the native record that QueryServiceStatusEx fills at level 0; only state
    /// and processId are read.
    /// </summary>
    struct ServiceStatusProcess
    {
        public uint type, state, controls, exitCode, specificExitCode, checkpoint, waitHint, processId, flags;
    }
}
