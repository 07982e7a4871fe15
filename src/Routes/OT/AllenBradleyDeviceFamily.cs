/*
 * Lists the controller families supported by the EtherNet/IP route.
 */
namespace TalroTix.Routes.OT;

public enum AllenBradleyDeviceFamily
{
    ControlLogix,
    PLC5,
    SLC500,
    ControlLogixPLC5,
    Micro800,
    MicroLogix,
    Omron
}
