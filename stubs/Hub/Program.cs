// Stand-in of the ZalveLia desktop hub app: a NetMQ router on 127.0.0.1 that lets the Unity connector authenticate, register and heartbeat, sends it the tool calls typed on standard input and prints their results.
using System;
using System.Linq;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

string port = "5555", token = "YOUR_HUB_AUTH_TOKEN";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = args[i + 1];
    else if (args[i] == "--token") token = args[i + 1];
}

byte[] editor = null; // the identity of the registered editor
int nextRequest = 0;
using var router = new RouterSocket();
using var typed = new NetMQQueue<string>();
using var poller = new NetMQPoller { router, typed };
router.Bind($"tcp://127.0.0.1:{port}");

void Send(byte[] client, object message) => router.SendMoreFrame(client).SendFrame(JsonConvert.SerializeObject(message));

router.ReceiveReady += (s, e) =>
{
    var message = router.ReceiveMultipartMessage();
    byte[] client = message[0].ToByteArray();
    var request = JObject.Parse(message.Last.ConvertToString());
    var payload = request["payload"] as JObject;
    switch ((string)request["command"])
    {
        case "authenticate":
            bool ok = (string)payload?["token"] == token;
            Console.WriteLine(ok ? "authenticated a client" : "refused a client: wrong token");
            Send(client, ok ? new { status = "success" } : new { status = "error", error = "Invalid token" });
            break;
        case "register":
            editor = client;
            var tools = payload["tools"].Select(t => (string)t["name"]).ToList();
            Console.WriteLine($"registered {payload["server_id"]} at {payload["local_path"]} with {tools.Count} tools: {string.Join(", ", tools)}");
            Send(client, new { status = "success" });
            break;
        case "heartbeat":
            Send(client, new { status = "success" });
            break;
        case "disconnect":
            Console.WriteLine("client disconnected");
            if (editor != null && editor.SequenceEqual(client)) editor = null;
            break;
        case "tool_invocation_result":
            Console.WriteLine($"result of {payload["type"]}: {payload.Property("result")?.Value.ToString(Formatting.None) ?? "error: " + payload["error"]}");
            break;
        default:
            Console.WriteLine($"unknown message: {request.ToString(Formatting.None)}");
            break;
    }
};

// Each typed line "TOOL_NAME {json args}" becomes an invoke_tool request to the registered editor.
typed.ReceiveReady += (s, e) =>
{
    while (typed.TryDequeue(out string line, TimeSpan.Zero))
    {
        string[] parts = line.Trim().Split(' ', 2);
        if (parts[0].Length == 0) continue;
        if (editor == null) { Console.WriteLine("no editor registered"); continue; }
        JObject toolArgs;
        try { toolArgs = parts.Length > 1 ? JObject.Parse(parts[1]) : new JObject(); }
        catch (JsonException ex) { Console.WriteLine($"bad args: {ex.Message}"); continue; }
        string requestId = $"req-{++nextRequest}";
        Send(editor, new { command = "invoke_tool", request_id = requestId, payload = new { tool_name = parts[0], args = toolArgs } });
        Console.WriteLine($"sent {requestId}: {parts[0]}");
    }
};

new Thread(() => { string line; while ((line = Console.ReadLine()) != null) typed.Enqueue(line); }) { IsBackground = true }.Start();
Console.WriteLine($"hub listening on tcp://127.0.0.1:{port}");
poller.Run();
