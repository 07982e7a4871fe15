/*
 * Holds the Modbus connection types and the read and write function operations.
 */
namespace TalroTix.Routes.OT;

public enum ModbusConnectionType
{
    TCP,
    SERIAL
}

public enum ModbusOperation
{
    READ_COILS,
    READ_DISCRETE_INPUTS,
    READ_HOLDING_REGISTERS,
    READ_INPUT_REGISTERS,
    WRITE_SINGLE_COIL,
    WRITE_SINGLE_REGISTER,
    WRITE_MULTIPLE_COILS,
    WRITE_MULTIPLE_REGISTERS
}
