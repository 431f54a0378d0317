// Stand-in for the Kiln mod API and the game server that loads mods, neither of which can be had
// here: block tables, a world of flat ground in half-metre cells, and typed commands on the console.
using System.Reflection;

namespace Kiln;

public abstract class Mod { public virtual void OnLoad() { } }

public static class Log { public static void Info(string text) => Console.WriteLine(text); }

public enum Hardness { Normal, Soft }

public sealed class StrengthBlock { public int Health, ItemsPerBlocks; public string? Drops; public Hardness Hardness; }

public sealed class RecipeBlock { public int Makes; public readonly Dictionary<string, int> Needs = []; }

public sealed class TerrainMaterialBlock
{
    public string? Name, Description, Like, Look;
    public bool Sliding, Placeable;
    public StrengthBlock? Strength;
    public RecipeBlock? Recipe;
}

public enum BlockStatus { Added, Loaded }

public class BlockHandle { public BlockStatus Status; public int CellId; }

public sealed class TableBlockHandle<T> : BlockHandle;

// The game's tables: a block gets its cell once the server has loaded the mod.
public static class Blocks
{
    static readonly Dictionary<string, BlockHandle> table = [];

    public static TableBlockHandle<T> Define<T>(string id, T block) => (TableBlockHandle<T>)(table[id] = new TableBlockHandle<T>());

    public static BlockHandle? Find(string id) => table.GetValueOrDefault(id);

    // Cell 1 is the ground; the blocks follow in the order they were defined.
    internal static void Give()
    {
        var cell = 2;
        foreach (var handle in table.Values) (handle.CellId, handle.Status) = (cell++, BlockStatus.Loaded);
    }
}

// Metres: +X is east, Y is up.
public readonly record struct WorldPosition(double X, double Y, double Z);

// The default is the console's no-player.
public readonly record struct Player(string? Name) { public bool IsNone => Name is null; }

public static class World
{
    static readonly Dictionary<Player, WorldPosition> placed = [];
    public static WorldPosition? Position(Player player) => placed.TryGetValue(player, out var at) ? at : null;
    public static void Place(Player player, WorldPosition at) => placed[player] = at;
}

public readonly record struct Cell(byte Material, byte Fill);

public readonly record struct CellPos(int X, int Y, int Z);

public readonly record struct CellBox(int X, int Y, int Z, int SizeX, int SizeY, int SizeZ);

public sealed record BuildShape(WorldPosition Centre, double Radius)
{
    public static BuildShape Sphere(WorldPosition centre, double radius) => new(centre, radius);
}

public sealed class BuildOptions
{
    public static readonly BuildOptions Default = new();
    public Player Actor;
}

public sealed record BuildResult(bool Refused, string? Refusal, int CellsChanged);

public sealed class BuildException(string message) : Exception(message);

// The world: untouched cells are ground (material 1) below height 0 and air above.
public static class Build
{
    public static class Grid { public const double CellSize = 0.5; }

    static readonly Dictionary<CellPos, Cell> cells = [];

    static Cell At(CellPos p) => cells.TryGetValue(p, out var c) ? c : p.Y < 0 ? new(1, 255) : default;

    static int Index(double metres) => (int)Math.Floor(metres / Grid.CellSize);

    public static CellBox BoxBetween(WorldPosition lower, WorldPosition upper)
    {
        int x = Index(lower.X), y = Index(lower.Y), z = Index(lower.Z);
        return new(x, y, z, Index(upper.X) - x + 1, Index(upper.Y) - y + 1, Index(upper.Z) - z + 1);
    }

    public static WorldPosition CornerOf(CellPos c) => new(c.X * Grid.CellSize, c.Y * Grid.CellSize, c.Z * Grid.CellSize);

    // x fastest, then y, then z.
    static IEnumerable<CellPos> In(CellBox b) =>
        from z in Enumerable.Range(b.Z, b.SizeZ) from y in Enumerable.Range(b.Y, b.SizeY) from x in Enumerable.Range(b.X, b.SizeX) select new CellPos(x, y, z);

    public static Task<Cell[]> ReadAsync(CellBox box) => Task.FromResult(In(box).Select(At).ToArray());

    public static Task<BuildResult> Paint(BuildShape shape, byte material, BuildOptions options) =>
        Change(shape, c => c.Fill >= 128 ? c with { Material = material } : c);

    public static Task<BuildResult> Add(BuildShape shape, byte material, BuildOptions options) =>
        Change(shape, c => c.Fill >= 128 ? c : new(material, 255));

    // Gives each cell whose centre lies in the sphere what change makes of it.
    static Task<BuildResult> Change(BuildShape s, Func<Cell, Cell> change)
    {
        var (o, r, h) = (s.Centre, s.Radius, Grid.CellSize / 2);
        var changed = In(BoxBetween(new(o.X - r, o.Y - r, o.Z - r), new(o.X + r, o.Y + r, o.Z + r))).Where(p => CornerOf(p) is var c
            && Math.Pow(c.X + h - o.X, 2) + Math.Pow(c.Y + h - o.Y, 2) + Math.Pow(c.Z + h - o.Z, 2) <= r * r && change(At(p)) != At(p)).ToList();
        changed.ForEach(p => cells[p] = change(At(p)));
        return Task.FromResult(new BuildResult(false, null, changed.Count));
    }
}

public enum CommandPermission { Anyone, Operator }

public sealed class CommandAttribute(string name) : Attribute
{
    public string Name => name;
    public string? Description { get; set; }
    public CommandPermission Permission { get; set; }
}

public sealed class CommandException(string message) : Exception(message);

public sealed record CommandSource(Player Player);

public sealed record CommandContext(CommandSource Source)
{
    public void Reply(string text) => Console.WriteLine(text);
    public void Fail(string text) => Console.WriteLine("failed: " + text);
}

// The game server's part: loads a mod and runs typed lines as its commands.
public sealed class Server
{
    readonly Dictionary<string, (Mod Mod, MethodInfo Method, CommandAttribute Command)> commands = [];

    public void Load(Mod mod)
    {
        mod.OnLoad();
        Blocks.Give();
        foreach (var method in mod.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (method.GetCustomAttribute<CommandAttribute>() is { } command) commands[command.Name] = (mod, method, command);
    }

    // A command's name, then nothing or x y z, each a number or ~ for the player's own.
    public async Task Run(CommandSource source, string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (!commands.TryGetValue(words[0], out var found)) { Console.WriteLine($"no command {words[0]}"); return; }
        var (mod, method, command) = found;
        try
        {
            if (words.Length is not (1 or 4)) throw Usage();
            var own = words.Contains("~") ? World.Position(source.Player) ?? throw new CommandException("~ is for a player in the world") : default;
            double[] xyz = [own.X, own.Y, own.Z];
            for (var i = 1; i < words.Length; i++)
                if (words[i] != "~" && !double.TryParse(words[i], out xyz[i - 1])) throw Usage();
            await (Task)method.Invoke(mod, [new CommandContext(source), new WorldPosition(xyz[0], xyz[1], xyz[2])])!;
        }
        catch (CommandException e) { Console.WriteLine(e.Message); }

        CommandException Usage() => new($"{command.Name}: {command.Description}");
    }
}
