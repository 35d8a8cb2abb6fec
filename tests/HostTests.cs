/*
 * Tests run MizanServiceHost through Main with the console captured, and reach its private members
 * by reflection to check line framing, backend relaying and wrapping key storage. Run and Call are
 * the two ways in: Run returns Main's exit code with the captured text, and Call unwraps
 * reflection failures so asserts see the host's own exceptions. The registry test points
 * MONO_REGISTRY_PATH at a new temp folder and clears it afterwards, and the key test deletes only
 * the folders it had to create.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

// One class, so that no two tests swap the console or the registry path at the same time.
public class HostTests
{
    /// <summary>
    /// Output and error are assigned in the finally block, so both are set whenever Run returns,
    /// even if Main throws.
    /// </summary>
    static int Run(out string output, out string error, params string[] args)
    {
        // The old writers are kept so that the console is restored for the test runner and for
        // later tests.
        TextWriter oldOut = Console.Out, oldError = Console.Error;
        var outWriter = new StringWriter();
        var errorWriter = new StringWriter();
        Console.SetOut(outWriter);
        Console.SetError(errorWriter);
        try { return MizanServiceHost.Main(args); }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            output = outWriter.ToString();
            error = errorWriter.ToString();
        }
    }

    static object Call(string name, params object[] args)
    {
        // Invoke wraps anything thrown by the target in TargetInvocationException, so the inner
        // exception is rethrown to let Assert.Throws match IOException directly.
        try { return typeof(MizanServiceHost).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException ex) { throw ex.InnerException; }
    }

    [Fact]
    public void CheckPrintsVersionLine()
    {
        string output, error;
        Assert.Equal(0, Run(out output, out error, "--check"));
        Assert.Equal("Mizan Windows service host v1" + Environment.NewLine, output);
        Assert.Equal("", error);
    }

    [Fact]
    public void UnknownOrExtraArgumentsAreRefused()
    {
        // An unknown flag and a repeated valid flag must both give exit code 1, nothing on stdout
        // and the same message on stderr.
        foreach (var args in new[] { new[] { "--start" }, new[] { "--check", "--check" } })
        {
            string output, error;
            Assert.Equal(1, Run(out output, out error, args));
            Assert.Equal("", output);
            Assert.Equal("Mizan service host: Unsupported host arguments" + Environment.NewLine, error);
        }
    }

    [Fact]
    public void RegisterRecordsAutomaticVirtualAccountService()
    {
        // The stand-in SCM and Mono's registry both follow this variable, so nothing lands in
        // /etc/mono/registry.
        string registry = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid());
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        try
        {
            string output, error;
            // The first call creates the service entry.
            Assert.Equal(0, Run(out output, out error, "--register"));
            // The service exists now, so this takes the ChangeServiceConfig path.
            Assert.Equal(0, Run(out output, out error, "--register"));
            Assert.Equal("", error);
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\MizanService"))
            {
                // ImagePath is the assembly path in quotes, and a Start value of 2 is the
                // registry's automatic start type.
                Assert.Equal("\"" + typeof(MizanServiceHost).Assembly.Location + "\"", key.GetValue("ImagePath"));
                Assert.Equal(@"NT SERVICE\MizanService", key.GetValue("ObjectName"));
                Assert.Equal(2, key.GetValue("Start"));
            }
        }
        finally
        {
            // The variable is cleared before the folder is deleted, so later code uses the default
            // registry path again.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
            if (Directory.Exists(registry)) Directory.Delete(registry, true);
        }
    }

    [Fact]
    public void ReadLineSplitsFramesAndEnforcesLimit()
    {
        // Traced with limit 5: "abcde\r\n" gives "abcde", so five characters fit and the \r is
        // dropped; "\n" gives ""; "partial" has no newline but is returned at end of input; then
        // null; "abcdef" is six characters and throws.
        var reader = new StringReader("abcde\r\n\nb\npartial");
        Assert.Equal("abcde", Call("ReadLine", reader, 5));
        Assert.Equal("", Call("ReadLine", reader, 5));
        Assert.Equal("b", Call("ReadLine", reader, 5));
        Assert.Equal("partial", Call("ReadLine", reader, 10));
        Assert.Null(Call("ReadLine", reader, 5));
        Assert.Throws<IOException>(() => Call("ReadLine", new StringReader("abcdef\n"), 5));
    }

    [Fact]
    public async Task ReadBackendKeepsRelayingWhileOneClientStopsReading()
    {
        // The backend's output holds 4 MiB and a close for a client that does not read yet, then
        // one reply for another client.
        string output = Path.GetTempFileName();
        // 64 frames of about 64 KiB each make the 4 MiB for "stalled".
        File.WriteAllText(output, string.Concat(Enumerable.Range(0, 64).Select(i => "{\"connection\":\"stalled\",\"message\":\"" + i + new string('x', 65536) + "\"}\n")) + "{\"connection\":\"stalled\",\"close\":true}\n{\"connection\":\"live\",\"message\":\"hi\"}\n");
        var host = new MizanServiceHost();
        var fields = BindingFlags.NonPublic | BindingFlags.Instance;
        // The flag keeps the end of the output from stopping a service that never ran.
        typeof(MizanServiceHost).GetField("stopping", fields).SetValue(host, true);
        // The test fills the host's map from connection id to server pipe directly, so no listener
        // is needed.
        var clients = (ConcurrentDictionary<string, NamedPipeServerStream>)typeof(MizanServiceHost).GetField("clients", fields).GetValue(host);
        var readers = new Dictionary<string, StreamReader>();
        foreach (string id in new[] { "stalled", "live" })
        {
            string name = "test-" + Guid.NewGuid();
            // The 65536-byte pipe buffers are far smaller than the 4 MiB queued for "stalled", so
            // writes to it fill up while nothing reads.
            var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536);
            var client = new NamedPipeClientStream(".", name, PipeDirection.InOut);
            // The server stream is listening once it is built, so Connect returns and
            // WaitForConnection completes on the same thread.
            client.Connect(5000);
            server.WaitForConnection();
            clients[id] = server;
            readers[id] = new StreamReader(client);
        }
        // cat is the backend process, and its stdout is the prepared file.
        var start = new ProcessStartInfo("cat", "\"" + output + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var backend = Process.Start(start))
        {
            typeof(MizanServiceHost).GetField("backend", fields).SetValue(host, backend);
            var relay = Task.Run(() => typeof(MizanServiceHost).GetMethod("ReadBackend", fields).Invoke(host, null));
            try
            {
                var reply = readers["live"].ReadLineAsync();
                // If relaying waited on the stalled pipe, this 10-second race would lose and the
                // assert would fail.
                Assert.Same(reply, await Task.WhenAny(reply, Task.Delay(10000)));
                // The client gets the message field as JSON text, with its quotes kept.
                Assert.Equal("\"hi\"", await reply);
                // Once the stalled client reads, its frames arrive whole and in order, and the
                // backend's close comes after them.
                for (int i = 0; i < 64; i++) Assert.Equal("\"" + i + new string('x', 65536) + "\"", readers["stalled"].ReadLine());
                // Null means the pipe was closed after the 64 frames, which is how the backend's
                // close reaches the client.
                Assert.Null(readers["stalled"].ReadLine());
                // Awaiting the relay raises any exception from ReadBackend, wrapped in
                // TargetInvocationException.
                await relay;
            }
            finally
            {
                foreach (var stream in clients.Values) stream.Dispose();
                foreach (var reader in readers.Values) reader.Dispose();
                File.Delete(output);
            }
        }
    }

    [Fact]
    public void WrappingKeyIsSealedOnceThenReused()
    {
        // The installer makes the secrets folder on Windows; here the test makes it and removes
        // the first folder that it had to make.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Mizan");
        string secrets = Path.Combine(root, "Data", "secrets");
        string file = Path.Combine(secrets, "service-wrapping-key.dpapi");
        // This holds the outermost folder that is missing before the test, or null if all three
        // exist.
        string made = new[] { root, Path.Combine(root, "Data"), secrets }.FirstOrDefault(d => !Directory.Exists(d));
        Directory.CreateDirectory(secrets);
        try
        {
            var key = (byte[])Call("WrappingKey");
            Assert.Equal(32, key.Length);
            Assert.True(File.Exists(file));
            Assert.False(File.Exists(file + ".pending"));
            // The file differs from the key, so the key is stored sealed rather than as plain
            // bytes.
            Assert.NotEqual(key, File.ReadAllBytes(file));
            // A second call must read the sealed file back and give the same key.
            Assert.Equal(key, (byte[])Call("WrappingKey"));
            // An 8193-byte file must be refused with IOException rather than unsealed.
            File.WriteAllBytes(file, new byte[8193]);
            Assert.Throws<IOException>(() => Call("WrappingKey"));
        }
        finally
        {
            // A created folder is removed with everything under it, while otherwise only the key
            // file goes and folders that already existed stay.
            if (made != null) Directory.Delete(made, true);
            else File.Delete(file);
        }
    }
}
