// Starts one stand-in server of stubs/ on loopback at the port given and keeps it running until the
// process is stopped (Ctrl+C): the LLM service (stubs/LlmService, standing in for Ollama or an
// OpenAI-style provider), OpenSearch (stubs/OpenSearch) or MongoDB (stubs/MongoDB).
//   dotnet run --project stubs/Servers -- llm <port> [model ...]
//   dotnet run --project stubs/Servers -- opensearch <port> [user password]
//   dotnet run --project stubs/Servers -- mongo <port>

using Calrorel.Stubs;

if (args.Length < 2 || !int.TryParse(args[1], out var port))
{
    Console.Error.WriteLine("usage: llm <port> [model ...] | opensearch <port> [user password] | mongo <port>");
    return 1;
}
switch (args[0])
{
    case "llm": new LlmService(args[2..]).Start(port); break;
    case "opensearch": new OpenSearchServer(args.ElementAtOrDefault(2), args.ElementAtOrDefault(3)).Start(port); break;
    case "mongo": new MongoServer().Start(port); break;
    default: Console.Error.WriteLine($"unknown stand-in '{args[0]}': llm, opensearch or mongo"); return 1;
}
Console.WriteLine($"{args[0]} stand-in listening on 127.0.0.1:{port}");
await Task.Delay(Timeout.Infinite);
return 0;
