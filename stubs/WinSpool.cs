/*
 * Stand-in for the Windows print spooler (winspool.drv), for builds that are not on Windows. It has
 * the same class name and functions as TormeVo's WinSpool declarations (its structures and
 * constants are TormeVo's src/WinSpool.Structs.cs), backed by a folder named by
 * the environment variable TORMEVO_SPOOLER_DIR: each sub-folder is one printer, holding the files
 * "port", "driver", "status" and "attributes" (numbers in decimal) and, for the default printer, a
 * file "default". Each RAW document is written to the printer's folder as a .prn file when it ends;
 * a purge deletes the pending .prn files, and level-2 SetPrinter writes the attributes back.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TormeVo;

internal static partial class WinSpool
{
    private const int ERROR_INVALID_PRINTER_NAME = 1801;

    private sealed class OpenHandle
    {
        public string Folder = "";
        public MemoryStream? Doc;
        public int JobId;
    }

    private static readonly ConcurrentDictionary<IntPtr, OpenHandle> _handles = new();
    private static int _nextHandle;
    private static int _nextJob;

    private static string[] PrinterFolders()
    {
        var root = Environment.GetEnvironmentVariable("TORMEVO_SPOOLER_DIR");
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return new string[0];
        return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string ReadSetting(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
    }

    private static uint ReadNumber(string folder, string name)
    {
        uint.TryParse(ReadSetting(folder, name), out var value);
        return value;
    }

    /// <summary>
    /// Lays out one PRINTER_INFO_2 at buf + offset with its strings packed after the structures,
    /// as the spooler does, and returns the bytes the strings took.
    /// </summary>
    private static int WriteInfo(string folder, IntPtr buf, int offset, int stringsAt)
    {
        var start = stringsAt;
        void WriteString(string field, string value)
        {
            var bytes = Encoding.Unicode.GetBytes(value + "\0");
            Marshal.Copy(bytes, 0, buf + stringsAt, bytes.Length);
            Marshal.WriteIntPtr(buf + offset + (int)Marshal.OffsetOf<PRINTER_INFO_2>(field), buf + stringsAt);
            stringsAt += bytes.Length;
        }

        var size = Marshal.SizeOf<PRINTER_INFO_2>();
        for (int i = 0; i < size; i++) Marshal.WriteByte(buf + offset + i, 0);
        WriteString(nameof(PRINTER_INFO_2.pPrinterName), Path.GetFileName(folder));
        WriteString(nameof(PRINTER_INFO_2.pPortName), ReadSetting(folder, "port"));
        WriteString(nameof(PRINTER_INFO_2.pDriverName), ReadSetting(folder, "driver"));
        Marshal.WriteInt32(buf + offset + (int)Marshal.OffsetOf<PRINTER_INFO_2>(nameof(PRINTER_INFO_2.Attributes)), (int)ReadNumber(folder, "attributes"));
        Marshal.WriteInt32(buf + offset + (int)Marshal.OffsetOf<PRINTER_INFO_2>(nameof(PRINTER_INFO_2.Status)), (int)ReadNumber(folder, "status"));
        Marshal.WriteInt32(buf + offset + (int)Marshal.OffsetOf<PRINTER_INFO_2>(nameof(PRINTER_INFO_2.cJobs)), Directory.GetFiles(folder, "*.prn").Length);
        return stringsAt - start;
    }

    private static int StringBytes(string folder) =>
        (Path.GetFileName(folder).Length + ReadSetting(folder, "port").Length + ReadSetting(folder, "driver").Length + 3) * 2;

    private static bool FillInfos(string[] folders, IntPtr buf, int cbBuf, out int needed)
    {
        var size = Marshal.SizeOf<PRINTER_INFO_2>();
        needed = folders.Length * size + folders.Sum(StringBytes);
        if (buf == IntPtr.Zero || cbBuf < needed) return false;

        var stringsAt = folders.Length * size;
        for (int i = 0; i < folders.Length; i++)
            stringsAt += WriteInfo(folders[i], buf, i * size, stringsAt);
        return true;
    }

    public static bool EnumPrinters(int flags, string? name, int level, IntPtr pPrinterEnum, int cbBuf, out int pcbNeeded, out int pcReturned)
    {
        var folders = PrinterFolders();
        var ok = FillInfos(folders, pPrinterEnum, cbBuf, out pcbNeeded);
        pcReturned = ok ? folders.Length : 0;
        return ok;
    }

    public static bool GetDefaultPrinter(StringBuilder? pszBuffer, ref int pcchBuffer)
    {
        var folder = PrinterFolders().FirstOrDefault(f => File.Exists(Path.Combine(f, "default")));
        if (folder == null) return false;

        var name = Path.GetFileName(folder);
        if (pszBuffer == null || pcchBuffer < name.Length + 1)
        {
            pcchBuffer = name.Length + 1;
            return false;
        }
        pszBuffer.Clear().Append(name);
        return true;
    }

    public static bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault)
    {
        phPrinter = IntPtr.Zero;
        var folder = PrinterFolders().FirstOrDefault(f => string.Equals(Path.GetFileName(f), pPrinterName, StringComparison.OrdinalIgnoreCase));
        if (folder == null)
        {
            Marshal.SetLastPInvokeError(ERROR_INVALID_PRINTER_NAME);
            return false;
        }

        phPrinter = new IntPtr(Interlocked.Increment(ref _nextHandle));
        _handles[phPrinter] = new OpenHandle { Folder = folder };
        return true;
    }

    public static bool ClosePrinter(IntPtr hPrinter) => _handles.TryRemove(hPrinter, out _);

    public static bool GetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int cbBuf, out int pcbNeeded)
    {
        pcbNeeded = 0;
        if (level != 2 || !_handles.TryGetValue(hPrinter, out var h)) return false;
        return FillInfos(new[] { h.Folder }, pPrinter, cbBuf, out pcbNeeded);
    }

    public static bool SetPrinter(IntPtr hPrinter, int level, IntPtr pPrinter, int command)
    {
        if (!_handles.TryGetValue(hPrinter, out var h)) return false;

        if (level == 0 && command == PRINTER_CONTROL_PURGE)
        {
            foreach (var job in Directory.GetFiles(h.Folder, "*.prn")) File.Delete(job);
            return true;
        }
        if (level == 2 && pPrinter != IntPtr.Zero)
        {
            var info = Marshal.PtrToStructure<PRINTER_INFO_2>(pPrinter);
            File.WriteAllText(Path.Combine(h.Folder, "attributes"), info.Attributes.ToString());
            return true;
        }
        return false;
    }

    public static int StartDocPrinter(IntPtr hPrinter, int level, ref DOC_INFO_1 pDocInfo)
    {
        if (!_handles.TryGetValue(hPrinter, out var h) || h.Doc != null || !string.Equals(pDocInfo.pDatatype, "RAW", StringComparison.OrdinalIgnoreCase))
            return 0;
        h.Doc = new MemoryStream();
        h.JobId = Interlocked.Increment(ref _nextJob);
        return h.JobId;
    }

    public static bool StartPagePrinter(IntPtr hPrinter) => _handles.TryGetValue(hPrinter, out var h) && h.Doc != null;

    public static bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten)
    {
        dwWritten = 0;
        if (!_handles.TryGetValue(hPrinter, out var h) || h.Doc == null) return false;
        h.Doc.Write(pBytes, 0, dwCount);
        dwWritten = dwCount;
        return true;
    }

    public static bool EndPagePrinter(IntPtr hPrinter) => _handles.TryGetValue(hPrinter, out var h) && h.Doc != null;

    /// <summary>
    /// Writes the document under a temporary name first, so a finished .prn file appears whole.
    /// </summary>
    public static bool EndDocPrinter(IntPtr hPrinter)
    {
        if (!_handles.TryGetValue(hPrinter, out var h) || h.Doc == null) return false;
        var path = Path.Combine(h.Folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{h.JobId:D6}.prn");
        File.WriteAllBytes(path + ".tmp", h.Doc.ToArray());
        File.Move(path + ".tmp", path);
        h.Doc = null;
        return true;
    }
}
