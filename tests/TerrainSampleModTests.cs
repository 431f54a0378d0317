using Kiln;
using TerrainSample;
using Xunit;

// The stand-in's world and tables are static: every test here works on its own spots.
public class TerrainSampleModTests
{
    static readonly Server Server = new();

    static string Output(Action run)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        run();
        return output.ToString();
    }

    [Fact]
    public void LoadingLogsBothBlocksAsAddedBeforeTheTablesGiveCells() =>
        Assert.Equal("terrain sample: glacier-ore is Added on cell 0, packed-snow is Added on cell 0" + Environment.NewLine,
            Output(() => Server.Load(new TerrainSampleMod())));
}
