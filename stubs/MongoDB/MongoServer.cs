// Stand-in for a MongoDB server, which can't be had here. It is a small TCP server on loopback that
// speaks the MongoDB wire messages the driver sends for the station's MongoDB route: OP_MSG (body
// and document sequence sections) and the legacy OP_QUERY hello of the handshake, answered with
// OP_REPLY. It answers hello/isMaster as a writable standalone server, ping, buildInfo,
// endSessions, insert, find (equality filters, inclusion projection, one sort field, limit; the
// whole result in the first batch) and delete, and keeps documents in memory per
// database.collection. Other commands are logged in Commands and refused as the server refuses
// an unknown command. A test starts it with Start(port) and ends it with Stop().

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace Calrorel.Stubs
{
    public class MongoServer
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
        private TcpListener? _listener;
        private readonly ConcurrentDictionary<TcpClient, byte> _connections = new();
        private int _requestId, _connectionId;

        /// <summary>Stored documents by "database.collection".</summary>
        public ConcurrentDictionary<string, List<BsonDocument>> Collections { get; } = new();

        /// <summary>The name of every command received, in order.</summary>
        public ConcurrentQueue<string> Commands { get; } = new();

        /// <summary>How long the server waits before it answers each request.</summary>
        public TimeSpan ReplyDelay { get; set; }

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    _connections[client] = 0;
                    _ = Task.Run(() => Serve(client, Interlocked.Increment(ref _connectionId)));
                }
            });
        }

        public void Stop()
        {
            _listener?.Stop();
            foreach (var client in _connections.Keys) client.Close();
        }

        private async Task Serve(TcpClient client, int connectionId)
        {
            try
            {
                var stream = client.GetStream();
                var header = new byte[16];
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    int length = BitConverter.ToInt32(header, 0), requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
                    var body = new byte[length - 16];
                    await stream.ReadExactlyAsync(body);
                    await Task.Delay(ReplyDelay);

                    if (opCode == OpMsg)
                    {
                        uint flags = BitConverter.ToUInt32(body, 0);
                        var reply = Answer(ReadMsg(body), connectionId);
                        // moreToCome: the client wants no reply (unacknowledged write).
                        if ((flags & 2) == 0) await Send(stream, requestId, OpMsg, [.. new byte[5], .. reply.ToBson()]);
                    }
                    else if (opCode == OpQuery)
                    {
                        int at = 4;
                        while (body[at] != 0) at++;
                        var query = ReadDocument(body, at + 1 + 8);
                        if (query.Contains("$query")) query = query["$query"].AsBsonDocument;
                        var reply = Answer(query, connectionId);
                        var prefix = new byte[20];
                        BitConverter.GetBytes(1).CopyTo(prefix, 16);
                        await Send(stream, requestId, OpReply, [.. prefix, .. reply.ToBson()]);
                    }
                    else
                    {
                        Commands.Enqueue($"opcode {opCode}");
                        return;
                    }
                }
            }
            catch { }
            finally
            {
                _connections.TryRemove(client, out _);
                client.Close();
            }
        }

        /// <summary>The body section (kind 0) with each document sequence (kind 1) added as an array.</summary>
        private static BsonDocument ReadMsg(byte[] body)
        {
            uint flags = BitConverter.ToUInt32(body, 0);
            int end = body.Length - ((flags & 1) != 0 ? 4 : 0);
            BsonDocument command = new();
            var sequences = new List<(string, BsonArray)>();
            int at = 4;
            while (at < end)
            {
                byte kind = body[at++];
                if (kind == 0)
                {
                    command = ReadDocument(body, at);
                    at += BitConverter.ToInt32(body, at);
                }
                else
                {
                    int sectionEnd = at + BitConverter.ToInt32(body, at);
                    int nameStart = at + 4, nameEnd = nameStart;
                    while (body[nameEnd] != 0) nameEnd++;
                    var documents = new BsonArray();
                    for (at = nameEnd + 1; at < sectionEnd; at += BitConverter.ToInt32(body, at))
                        documents.Add(ReadDocument(body, at));
                    sequences.Add((Encoding.UTF8.GetString(body, nameStart, nameEnd - nameStart), documents));
                }
            }
            foreach (var (name, documents) in sequences) command[name] = documents;
            return command;
        }

        private static BsonDocument ReadDocument(byte[] bytes, int at) =>
            BsonSerializer.Deserialize<BsonDocument>(bytes.AsSpan(at, BitConverter.ToInt32(bytes, at)).ToArray());

        private async Task Send(NetworkStream stream, int responseTo, int opCode, byte[] body)
        {
            var message = new byte[16 + body.Length];
            BitConverter.GetBytes(message.Length).CopyTo(message, 0);
            BitConverter.GetBytes(Interlocked.Increment(ref _requestId)).CopyTo(message, 4);
            BitConverter.GetBytes(responseTo).CopyTo(message, 8);
            BitConverter.GetBytes(opCode).CopyTo(message, 12);
            body.CopyTo(message, 16);
            await stream.WriteAsync(message);
        }

        private BsonDocument Answer(BsonDocument command, int connectionId)
        {
            string name = command.ElementCount > 0 ? command.GetElement(0).Name : "";
            Commands.Enqueue(name);
            string database = command.GetValue("$db", "admin").AsString;
            switch (name.ToLowerInvariant())
            {
                case "hello":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true }, { "isWritablePrimary", true }, { "ismaster", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", connectionId },
                        { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1.0 }
                    };
                case "ping":
                case "endsessions":
                    return new BsonDocument("ok", 1.0);
                case "buildinfo":
                    return new BsonDocument { { "version", "7.0.0" }, { "versionArray", new BsonArray { 7, 0, 0, 0 } }, { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "ok", 1.0 } };
                case "insert":
                {
                    var documents = command["documents"].AsBsonArray.Select(d => d.AsBsonDocument.DeepClone().AsBsonDocument).ToList();
                    var collection = Collection(database, command[0].AsString);
                    lock (collection) collection.AddRange(documents);
                    return new BsonDocument { { "n", documents.Count }, { "ok", 1.0 } };
                }
                case "find":
                {
                    var collection = Collection(database, command[0].AsString);
                    var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
                    if (filter.Names.Any(n => n.StartsWith('$')) || filter.Values.Any(v => v is BsonDocument d && d.Names.Any(n => n.StartsWith('$'))))
                        return Refuse($"the stand-in matches only equality filters, not {filter}");
                    List<BsonDocument> found;
                    lock (collection) found = collection.Where(d => Matches(filter, d)).ToList();
                    if (command.GetValue("sort", null) is BsonDocument { ElementCount: > 0 } sort)
                    {
                        var (field, direction) = (sort.GetElement(0).Name, sort[0].ToInt32());
                        found.Sort((a, b) => direction * a.GetValue(field, BsonNull.Value).CompareTo(b.GetValue(field, BsonNull.Value)));
                    }
                    int limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
                    if (limit > 0) found = found.Take(limit).ToList();
                    var projection = command.GetValue("projection", new BsonDocument()).AsBsonDocument;
                    var batch = new BsonArray(found.Select(d => Project(projection, d)));
                    return new BsonDocument
                    {
                        { "cursor", new BsonDocument { { "id", 0L }, { "ns", $"{database}.{command[0].AsString}" }, { "firstBatch", batch } } },
                        { "ok", 1.0 }
                    };
                }
                case "delete":
                {
                    var collection = Collection(database, command[0].AsString);
                    int removed = 0;
                    foreach (var delete in command["deletes"].AsBsonArray.Select(d => d.AsBsonDocument))
                    {
                        var filter = delete["q"].AsBsonDocument;
                        lock (collection)
                        {
                            var matching = collection.Where(d => Matches(filter, d)).Take(delete.GetValue("limit", 0).ToInt32() == 1 ? 1 : int.MaxValue).ToList();
                            foreach (var document in matching) collection.Remove(document);
                            removed += matching.Count;
                        }
                    }
                    return new BsonDocument { { "n", removed }, { "ok", 1.0 } };
                }
                default:
                    Console.Error.WriteLine($"MongoServer stand-in: unknown command {command}");
                    return new BsonDocument { { "ok", 0.0 }, { "errmsg", $"no such command: '{name}'" }, { "code", 59 }, { "codeName", "CommandNotFound" } };
            }
        }

        private List<BsonDocument> Collection(string database, string collection) =>
            Collections.GetOrAdd($"{database}.{collection}", _ => new());

        private static bool Matches(BsonDocument filter, BsonDocument document) =>
            filter.All(e => document.GetValue(e.Name, BsonNull.Value).Equals(e.Value));

        /// <summary>Inclusion projection: the listed fields, with _id unless it is set to 0.</summary>
        private static BsonDocument Project(BsonDocument projection, BsonDocument document)
        {
            if (projection.ElementCount == 0) return document;
            var projected = new BsonDocument();
            foreach (var element in document)
                if (element.Name == "_id" ? projection.GetValue("_id", 1).ToInt32() != 0 : projection.Contains(element.Name))
                    projected.Add(element.Name, element.Value);
            return projected;
        }

        private static BsonDocument Refuse(string message) =>
            new() { { "ok", 0.0 }, { "errmsg", message }, { "code", 2 }, { "codeName", "BadValue" } };
    }
}
