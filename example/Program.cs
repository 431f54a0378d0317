// Plays the game server: a player on the ground at 10 0 10, the mod loaded, then each line typed:
// one that begins with / as that player, any other at the server console.
using Kiln;
using TerrainSample;

var player = new Player("player");
World.Place(player, new(10, 0, 10));
var server = new Server();
server.Load(new TerrainSampleMod());
while (Console.ReadLine() is { } line)
    if (!string.IsNullOrWhiteSpace(line))
        await server.Run(new(line.StartsWith('/') ? player : default), line.TrimStart('/'));
