using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace pidgen.mcp;

/// <summary>The stdio MCP server: the tools, the prompts and the guide as server instructions.</summary>
public static class Server
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace); // stdout carries the protocol
        builder.Services.AddMcpServer(o => o.ServerInstructions = Guide.Instructions)
            .WithStdioServerTransport()
            .WithToolsFromAssembly()
            .WithPromptsFromAssembly();
        await builder.Build().RunAsync();
    }
}
