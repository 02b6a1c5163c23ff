// Stand-in for a serial weighing scale (Services/ScaleService.cs). socat makes a pseudo-terminal pair:
// the program opens one end (the ScaleSerialPort setting), this stand-in writes weight lines to the
// other: "S  1.234 kg" (Serial Terazi) or "ST,GS,+1.234kg" (SELES) twice a second, or for I SCALE
// answers each "$" query with the weight in grams ("01234").
// Mono's SerialPort sets DTR/RTS, which a pseudo-terminal refuses; ptyshim.c, preloaded into the
// program (LD_PRELOAD), lets those calls succeed.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Devices;

sealed class Scale : IDisposable
{
    Process _socat;
    string[] _links;
    volatile bool _stop;

    public static Scale Start(string programEnd, string format, string weight)
    {
        string deviceEnd = Path.Combine(Path.GetTempPath(), "brilatro-scale-device-" + Path.GetFileName(programEnd));
        var s = new Scale { _links = [programEnd, deviceEnd] };
        s.RemoveLinks();
        try
        {
            s._socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={programEnd} pty,raw,echo=0,link={deviceEnd}") { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            Console.WriteLine("Scale stand-in off: socat could not start (apt-get install socat): " + ex.Message);
            return null;
        }
        for (int i = 0; i < 50 && !File.Exists(deviceEnd); i++) Thread.Sleep(100);
        decimal kg = decimal.Parse(weight, CultureInfo.InvariantCulture);
        new Thread(() => s.Run(deviceEnd, format.ToUpperInvariant(), kg)) { IsBackground = true }.Start();
        Console.WriteLine($"Scale stand-in ({format}, {kg:0.000} kg) on serial port {programEnd}; for Mono: LD_PRELOAD={BuildShim()}");
        return s;
    }

    void Run(string deviceEnd, string format, decimal kg)
    {
        try
        {
            using var port = new FileStream(deviceEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
            string grams = ((long)(kg * 1000m)).ToString("D5", CultureInfo.InvariantCulture);
            if (format == "ISCALE")
            {
                var buf = new byte[64];
                int n;
                while (!_stop && (n = port.Read(buf, 0, buf.Length)) > 0)
                    if (Encoding.ASCII.GetString(buf, 0, n).Contains('$')) Write(port, grams + "\r\n");
                return;
            }
            string w = kg.ToString("0.000", CultureInfo.InvariantCulture);
            string line = format == "SELES" ? $"ST,GS,+{w}kg\r\n" : $"S  {w} kg\r\n";
            while (!_stop) { Write(port, line); Thread.Sleep(500); }
        }
        catch (Exception ex) { if (!_stop) Console.WriteLine("Scale stand-in stopped: " + ex.Message); }
    }

    static void Write(Stream port, string text) { var b = Encoding.ASCII.GetBytes(text); port.Write(b); port.Flush(); }

    /// <summary>Compiles ptyshim.c next to the temp files when gcc is there; returns the library path.</summary>
    static string BuildShim()
    {
        string src = Path.Combine(AppContext.BaseDirectory, "ptyshim.c"), lib = Path.Combine(Path.GetTempPath(), "brilatro-ptyshim.so");
        try { Process.Start("gcc", $"-shared -fPIC -O2 -o {lib} {src} -ldl")?.WaitForExit(); }
        catch (Exception ex) { Console.WriteLine("ptyshim not built (gcc): " + ex.Message); }
        return lib;
    }

    public void Dispose()
    {
        _stop = true;
        try { _socat?.Kill(); } catch { }
        RemoveLinks();
    }

    void RemoveLinks() { foreach (var l in _links) try { File.Delete(l); } catch { } }
}
