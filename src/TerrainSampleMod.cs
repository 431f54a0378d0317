namespace TerrainSample;

using System;
using System.Threading.Tasks;
using Kiln;

/// <summary>Two terrain materials and the world tools that act on whatever they become.</summary>
public sealed class TerrainSampleMod : Mod
{
    TableBlockHandle<TerrainMaterialBlock> _ore, _snow;

    // The ground the build tools search for, as above/below of a relative height.
    const double GroundAbove = 8, GroundBelow = 32;

    public override void OnLoad()
    {
        _ore = Blocks.Define("glacier-ore", new TerrainMaterialBlock {
            Name = "Glacier Ore",
            Like = "Cell26",
            Look = "Cell115",
            Strength = new StrengthBlock { Health = 12, Drops = "Material_T7_Celesthium_Ore", ItemsPerBlocks = 12 },
        });

        _snow = Blocks.Define("packed-snow", new TerrainMaterialBlock {
            Name = "Packed Snow",
            Description = "Snow trodden hard enough to slide on.",
            Like = "TerrainSnow",
            Look = "TerrainIce",
            Sliding = true,       // players slide on it
            Placeable = true,
            Strength = new StrengthBlock { Hardness = Hardness.Soft, Health = 6 },
            Recipe = new RecipeBlock {
                Makes = 4,
                Needs = { ["Build_TerrainMaterial_T5_Snow"] = 8 },
            },
        });

        // Status and CellId are read right after Define, so this logs whatever they are at load
        // time.
        Log.Info($"terrain sample: glacier-ore is {_ore.Status} on cell {_ore.CellId}, packed-snow is {_snow.Status} on cell {_snow.CellId}");
    }

    [Command("glacier-vein", Description = "a vein of Glacier Ore in the ground 6 m east of you, or at x y z (~ for yours)", Permission = CommandPermission.Operator)]
    Task Vein(CommandContext c, WorldPosition at = default) => Put(c, at, "glacier-ore", radius: 1.5, inside: true);

    [Command("snow-mound", Description = "a mound of Packed Snow on the ground 6 m east of you, or at x y z (~ for yours)", Permission = CommandPermission.Operator)]
    Task Mound(CommandContext c, WorldPosition at = default) => Put(c, at, "packed-snow", radius: 2, inside: false);

    /// <param name="inside">Paint over the top voxels (ore replaces the surface); add on top of them (a mound stands on it).</param>
    static async Task Put(CommandContext c, WorldPosition given, string block, double radius, bool inside)
    {
        WorldPosition spot;
        // Any position other than default is used exactly as given.
        if (given != default) spot = given;
        else if (c.Source.Player is { IsNone: false } && World.Position(c.Source.Player) is { } at)
            spot = new(at.X + 6, at.Y, at.Z);   // six metres to your east, where you are not
        else
            throw new CommandException("only a player in the world can do this; a console gives a position: x y z");

        var found = Blocks.Find(block);
        // A handle with no positive cell id is refused here, before anything is built.
        if (found is not TableBlockHandle<TerrainMaterialBlock> handle || handle.CellId <= 0)
            throw new CommandException($"{block} isn't in this game's tables yet: restart once");
        if (handle.CellId > byte.MaxValue) throw new CommandException($"{block}: cell {handle.CellId} doesn't fit a byte");

        double ground;
        // A null from GroundAt means no solid cell from GroundAbove over the point down to
        // GroundBelow under it. BuildException becomes a CommandException so the user sees the
        // message.
        try { ground = await GroundAt(spot) ?? throw new CommandException($"{block}: no ground under ({spot.X:F1}, {spot.Z:F1}) from {spot.Y + GroundAbove:F1} m down to {spot.Y - GroundBelow:F1} m"); }
        catch (BuildException e) { throw new CommandException($"{block}: {e.Message}"); }

        // Edits are yours when you run the command.
        var options = c.Source.Player is { IsNone: false } ? new BuildOptions { Actor = c.Source.Player } : BuildOptions.Default;
        // Painting sinks the centre by half the radius, so with radius 1.5 the sphere sits 0.75
        // below the ground. Adding keeps the centre on the ground, so half the sphere rises above
        // it.
        var shape = BuildShape.Sphere(new(spot.X, inside ? ground - radius * 0.5 : ground, spot.Z), radius);
        // The checks above keep the cell id within the byte it is cast to.
        var r = inside ? await Build.Paint(shape, (byte)handle.CellId, options) : await Build.Add(shape, (byte)handle.CellId, options);
        if (r.Refused) c.Fail($"{block}: refused ({r.Refusal})");
        else if (r.CellsChanged == 0) c.Fail($"{block}: no cell changed at ({spot.X:F1}, {ground:F1}, {spot.Z:F1}){(inside ? ": the ground there is Glacier Ore already" : "")}");
        else c.Reply($"{block}: cell {handle.CellId}, {r.CellsChanged} cells at ({spot.X:F1}, {ground:F1}, {spot.Z:F1})");
    }

    /// <summary>The height of the top solid cell under a point, or null over open air and void.</summary>
    static async Task<double?> GroundAt(WorldPosition p)
    {
        // The column of cells from below the point to above it, read down from the top so the
        // first solid one met is the highest: the grass under you, not the stone.
        var column = Build.BoxBetween(new(p.X, p.Y - GroundBelow, p.Z), new(p.X, p.Y + GroundAbove, p.Z));
        var cells = await Build.ReadAsync(column);
        // Cells are scanned from the top index down, so the first solid cell met is the highest
        // one in the column. A cell counts only if it has a nonzero material and Fill of at least
        // 128.
        for (var y = column.SizeY - 1; y >= 0; y--)
            if (cells[y] is { Material: not 0, Fill: >= 128 })
                return Build.CornerOf(new CellPos(column.X, column.Y + y, column.Z)).Y + Build.Grid.CellSize;
        return null;
    }
}
