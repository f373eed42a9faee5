/*
 * Holds one installed printer's queue name, port, driver and state flags, as returned by
 * RawSpoolerEngine and shown in the form's list.
 */
namespace TormeVo;

public sealed class PrinterDetail
{
    public string Name { get; set; } = "";
    public string PortName { get; set; } = "";
    public string DriverName { get; set; } = "";
    public bool IsOnline { get; set; } = true;
    public bool IsDefault { get; set; }
    public bool IsUsb { get; set; }
    public bool IsThermalCandidate { get; set; }
    public uint StatusFlags { get; set; }
    public uint AttributeFlags { get; set; }
}
