// Stand-in for the Sytara server, which is not in the project: REST under api/, the SignalR hub at /hubs/chat,
// all state in memory. What the real server would send outside (SMS, Microsoft, LiveKit, push, link previews,
// webhook deliveries) it does not: SMS codes go to the console, the rest answers "not configured".
using SytaraServer;

var app = ServerApp.Build(args);
app.Run();
