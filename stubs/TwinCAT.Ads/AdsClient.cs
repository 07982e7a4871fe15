// Stand-in for AdsClient of TwinCAT.Ads (Beckhoff, not served here), written from its caller
// (src/Routes/OT/AdsAdapter.cs). The TwinCAT runtime and the ADS/AMS protocol are not rebuilt: the
// target's memory is kept in this process, one store per AMS net id and port, so what the project
// writes it reads back. Symbols are addressed by name through variable handles, raw memory by index
// group and index offset; bytes never written read as zero. The symbol upload index groups list the
// symbols written so far (0xF00C and 0xF008: count and size; 0xF00B: the entries), each with the
// type of the value it was written with (WriteAny), else typed by its size (BYTE, INT, DINT, LINT,
// else STRING).
using System.Collections.Concurrent;

namespace TwinCAT.Ads
{
    public class AdsClient : IDisposable
    {
        private sealed class Target
        {
            public readonly ConcurrentDictionary<string, byte[]> Symbols = new(StringComparer.OrdinalIgnoreCase);
            public readonly ConcurrentDictionary<(uint, uint), byte[]> Memory = new();
            public readonly ConcurrentDictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly ConcurrentDictionary<string, Target> Targets = new();

        private Target? _target;
        private readonly ConcurrentDictionary<uint, string> _handles = new();
        private int _nextHandle;

        public bool IsConnected => _target != null;

        public void Connect(string netId, int port) => _target = Targets.GetOrAdd($"{netId}:{port}", _ => new Target());

        public void Disconnect()
        {
            _target = null;
            _handles.Clear();
        }

        public void Dispose() => Disconnect();

        public uint CreateVariableHandle(string variableName)
        {
            GetTarget();
            var handle = (uint)Interlocked.Increment(ref _nextHandle);
            _handles[handle] = variableName;
            return handle;
        }

        public void DeleteVariableHandle(uint variableHandle) => _handles.TryRemove(variableHandle, out _);

        /// <summary>Reads the symbol behind the handle into the buffer; returns the bytes read.</summary>
        public int Read(uint variableHandle, Memory<byte> readBuffer)
        {
            var target = GetTarget();
            return Copy(target.Symbols.GetValueOrDefault(Symbol(variableHandle)), readBuffer);
        }

        /// <summary>Reads index group / index offset into the buffer; returns the bytes read.</summary>
        public int Read(uint indexGroup, uint indexOffset, Memory<byte> readBuffer)
        {
            var target = GetTarget();
            if (indexGroup is 0xF00B or 0xF008 or 0xF00C)
            {
                var table = SymbolTable(target, out var count);
                return Copy(indexGroup == 0xF00B ? table : BitConverter.GetBytes(count).Concat(BitConverter.GetBytes(table.Length)).ToArray(), readBuffer);
            }
            return Copy(target.Memory.GetValueOrDefault((indexGroup, indexOffset)), readBuffer);
        }

        /// <summary>
        /// Entries of [entry size][index group][index offset][size][0][0][name, type and comment
        /// lengths (2 bytes each)][name\0][type\0][comment\0].
        /// </summary>
        private static byte[] SymbolTable(Target target, out int count)
        {
            var table = new List<byte>();
            var symbols = target.Symbols.ToArray();
            count = symbols.Length;
            foreach (var (name, value) in symbols)
            {
                var type = target.Types.GetValueOrDefault(name) ?? value.Length switch { 1 => "BYTE", 2 => "INT", 4 => "DINT", 8 => "LINT", _ => "STRING" };
                var entry = new List<byte>();
                foreach (var field in new uint[] { 0, 0x4040, 0, (uint)value.Length, 0, 0 })
                    entry.AddRange(BitConverter.GetBytes(field));
                entry.AddRange(BitConverter.GetBytes((ushort)name.Length));
                entry.AddRange(BitConverter.GetBytes((ushort)type.Length));
                entry.AddRange(BitConverter.GetBytes((ushort)0));
                entry.AddRange(System.Text.Encoding.ASCII.GetBytes(name + "\0" + type + "\0\0"));
                var bytes = entry.ToArray();
                BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 0);
                table.AddRange(bytes);
            }
            return table.ToArray();
        }

        public void Write(uint variableHandle, ReadOnlyMemory<byte> writeBuffer) =>
            GetTarget().Symbols[Symbol(variableHandle)] = writeBuffer.ToArray();

        /// <summary>Writes a typed value; the symbol keeps the ADS type of the value.</summary>
        public void WriteAny(uint variableHandle, object value)
        {
            var (type, bytes) = value switch
            {
                bool v => ("BOOL", BitConverter.GetBytes(v)), sbyte v => ("SINT", new[] { (byte)v }), byte v => ("USINT", new[] { v }),
                short v => ("INT", BitConverter.GetBytes(v)), ushort v => ("UINT", BitConverter.GetBytes(v)),
                int v => ("DINT", BitConverter.GetBytes(v)), uint v => ("UDINT", BitConverter.GetBytes(v)),
                long v => ("LINT", BitConverter.GetBytes(v)), ulong v => ("ULINT", BitConverter.GetBytes(v)),
                float v => ("REAL", BitConverter.GetBytes(v)), double v => ("LREAL", BitConverter.GetBytes(v)),
                _ => throw new ArgumentException($"Unsupported value type {value.GetType().Name}")
            };
            Write(variableHandle, bytes);
            GetTarget().Types[Symbol(variableHandle)] = type;
        }

        public void Write(uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeBuffer) =>
            GetTarget().Memory[(indexGroup, indexOffset)] = writeBuffer.ToArray();

        private static int Copy(byte[]? stored, Memory<byte> buffer)
        {
            buffer.Span.Clear();
            stored?.AsSpan(0, Math.Min(stored.Length, buffer.Length)).CopyTo(buffer.Span);
            return buffer.Length;
        }

        private Target GetTarget() => _target ?? throw new InvalidOperationException("ADS client is not connected");

        private string Symbol(uint variableHandle) =>
            _handles.TryGetValue(variableHandle, out var name) ? name : throw new InvalidOperationException($"Invalid variable handle {variableHandle}");
    }
}
