/*
 * Drives the sample mod through the host's static world with Play, which captures console output,
 * resets the world, loads the mod and runs some ticks. Each test passes or fails on that captured
 * text and on which named entities remain afterwards, so a change to the mod's log wording can
 * break them.
 */
using Kiln;
using Xunit;

namespace ImpactSample.Tests;

// One class: the stand-in's world is static.
public class ImpactSampleTests
{
    private static readonly (string, WorldPosition) Altar = ("Altar", new WorldPosition(0, 0, 0));

    // The mod joined as the example does it.
    private static (ImpactSampleMod Mod, string Log) Play(bool abilities, int ticks, params (string, WorldPosition)[] world)
    {
        StringWriter log = new();
        // Log writes through Console, so redirecting here puts its lines in the returned string;
        // the writer is not restored, and each later Play sets its own.
        Console.SetOut(log);
        Host.Start(abilities, world);
        ImpactSampleMod mod = new();
        Host.Load(mod);
        Host.Run(ticks);
        return (mod, log.ToString());
    }

    [Fact]
    public void DemoBesideAnAltarListsRunsAndCleansUp()
    {
        string log = Play(true, 70, Altar).Log;

        // Counts the separator: text holding it four times splits into five pieces, so Length - 1
        // gives 4.
        Assert.Equal(4, log.Split(" code words, ").Length - 1);
        Assert.Contains("program heal_over_time 0xaad149f6: 1 code words, 1 variables", log);
        Assert.Contains("Ping called 1x", log);
        // The backreference \1 requires the same entity number, such as #7, in both places.
        Assert.Matches(@"PASS chain_explosion: chained to (#\d+) \(Vukah \1\)", log);
        Assert.DoesNotContain("FAIL", log);
        Assert.Empty(Spawn.FindByName("impact"));
        Assert.Empty(Spawn.FindByName("Enemy_Vukah_Melee"));
    }

    [Fact]
    public void WorldWithoutAltarSkipsTheDemo()
    {
        string log = Play(true, 70, ("Tree", new WorldPosition(5, 0, 5))).Log;

        Assert.Contains("no anchor; demo skipped", log);
        Assert.DoesNotContain("signal 0x", log);
    }

    [Fact]
    public void WithoutAbilitiesNothingIsRegisteredOrRun()
    {
        string log = Play(false, 70, Altar).Log;

        Assert.Contains("kiln.abilities is not available", log);
        Assert.DoesNotContain("program ", log);
    }

    [Fact]
    public void UnloadDuringTheDemoDestroysWhatItSpawned()
    {
        Play(true, 40, Altar).Mod.OnUnload();

        Assert.Empty(Spawn.FindByName("impact"));
        Assert.Empty(Spawn.FindByName("Enemy_Vukah_Melee"));
    }

    [Fact]
    public void MissingProgramFailsItsLineAndTheDemoLogsTheThrow()
    {
        string file = Path.Combine(AppContext.BaseDirectory, "programs", "signal_explosion.impact");
        // With the file moved aside, Load never registers that program; the finally moves it back
        // so later tests in the run still find it.
        File.Move(file, file + ".away");
        try
        {
            string log = Play(true, 70, Altar).Log;

            Assert.Contains("FAIL program signal_explosion", log);
            Assert.Contains("demo threw", log);
        }
        finally
        {
            File.Move(file + ".away", file);
        }
    }
}
