using Kiln;
using TerrainSample;
using Xunit;

// The stand-in's world and tables are static: every test here works on its own spots.
public class TerrainSampleModTests
{
    static readonly Player Player = new("player");
    static readonly Server Server = new();

    static TerrainSampleModTests()
    {
        World.Place(Player, new(10, 0, 10));
        Server.Load(new TerrainSampleMod());
    }

    static string Output(Action run)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        run();
        return output.ToString();
    }

    static string Run(Player who, string line) => Output(() => Server.Run(new(who), line).Wait());

    /// <summary>
    /// BoxBetween of one point spans exactly one cell, so element 0 is the cell holding that point.
    /// </summary>
    static Cell CellAt(WorldPosition p) => Build.ReadAsync(Build.BoxBetween(p, p)).Result[0];

    /// <summary>
    /// A fresh Server logs from OnLoad before Blocks.Give runs; a handle made by Blocks.Define
    /// starts Added on cell 0.
    /// </summary>
    [Fact]
    public void LoadingLogsBothBlocksAsAddedBeforeTheTablesGiveCells() =>
        Assert.Equal("terrain sample: glacier-ore is Added on cell 0, packed-snow is Added on cell 0" + Environment.NewLine,
            Output(() => new Server().Load(new TerrainSampleMod())));

    [Fact]
    public void GlacierVeinPaintsOreIntoTheGroundEastOfThePlayerOnce()
    {
        Assert.Matches(@"^glacier-ore: cell 2, [1-9]\d* cells at \(16\.0, 0\.0, 10\.0\)$", Run(Player, "glacier-vein"));
        // At y -0.25 the point falls in cell row -1, the first row below the ground.
        Assert.Equal(2, CellAt(new(16, -0.25, 10)).Material);
        Assert.Matches("^failed: glacier-ore: no cell changed .*: the ground there is Glacier Ore already$", Run(Player, "glacier-vein 16 0 10"));
        var ore = Blocks.Find("glacier-ore")!;
        // The block table is static and shared, so the cell id goes back to 2 before any assertion
        // can fail.
        ore.CellId = 259;
        var refused = Run(default, "glacier-vein 20 0 20");
        ore.CellId = 2;
        Assert.Equal("glacier-ore: cell 259 doesn't fit a byte" + Environment.NewLine, refused);
    }

    [Fact]
    public void SnowMoundAtTheConsoleHeapsPackedSnowOnTheGround()
    {
        Assert.Matches(@"^packed-snow: cell 3, [1-9]\d* cells at \(3\.0, 0\.0, 4\.0\)$", Run(default, "snow-mound 3 0 4"));
        Assert.Equal(new Cell(3, 255), CellAt(new(3, 0.25, 4)));
    }

    [Fact]
    public void CommandsRefuseTheConsoleWithoutAPositionAndOpenAir()
    {
        Assert.StartsWith("only a player in the world can do this; ", Run(default, "snow-mound"));
        Assert.Equal("glacier-ore: no ground under (40.0, 40.0) from 108.0 m down to 68.0 m" + Environment.NewLine, Run(default, "glacier-vein 40 100 40"));
    }
}
