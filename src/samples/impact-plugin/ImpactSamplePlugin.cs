/*
 * Waits for the world to run, then registers a native callback and logs what the layer knows about
 * four programs. If an Altar is found, it runs two programs near it and logs PASS or FAIL for
 * each, based on signals gathered while it waits. OnSignal fills _signals with the three watched
 * tags, and Ping counts its calls in _pings. Demo clears _signals before each run and reads it
 * after waiting a set number of ticks. Every spawned entity goes into _spawned, which Demo's
 * finally destroys and clears, and OnUnload destroys whatever is still listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Kiln;

namespace ImpactSample;

/// <summary>
/// Exercises the scripting layer end to end from a mod's own code: list
/// the programs a mod shipped, run one at a position under a tag, and
/// receive its signals by reacting to ImpactSignalEvent.
///
/// The demo runs in the world once it is running. The anchor is Altar;
/// a world that has none logs and returns.
/// </summary>
public sealed class ImpactSampleMod : Mod
{
    // The outcome tags the demo reacts to.
    private const uint TagSpawned = 0x5a11;
    private const uint TagChain = 0xc4a1;
    private const uint TagProjectile = 0x4e01;

    /// <summary>
    /// Written by OnSignal and read by Demo. It is cleared before each run, so each check sees only
    /// signals that arrive after that run.
    /// </summary>
    private readonly List<ImpactSignalEvent> _signals = new();
    private readonly List<EntityId> _spawned = new();
    /// <summary>
    /// Never reset, so the Ping count in the signal_explosion check includes any calls made before
    /// that run.
    /// </summary>
    private int _pings;

    internal static readonly Guid HealOverTime = Guid.Parse("aad149f6-5485-4607-875e-62722822c77f");
    internal static readonly Guid ChainExplosion = Guid.Parse("7e24a487-bff5-4bae-aefc-b273059dc90f");
    internal static readonly Guid SignalExplosion = Guid.Parse("3db38d34-9ac2-4ebb-8a49-a3774d25b7cd");
    internal static readonly Guid SignalProjectile = Guid.Parse("3fb2242d-e7b7-4ee2-aed7-b4c8a4c4595e");

    public override void OnLoad()
    {
        // Returning here skips Demo, so no native is registered and nothing is spawned.
        if (!Abilities.Available)
        {
            Log.Warn("impactsample: kiln.abilities is not available; the programs are served but not registered");
            return;
        }

        // The task is discarded, so OnLoad returns at once; Demo catches and logs its own
        // exceptions.
        _ = Demo();
    }

    private byte Ping(NativeInvocation call)
    {
        // The increment is atomic, so calls that overlap do not lose counts.
        System.Threading.Interlocked.Increment(ref _pings);
        Log.Info($"impactsample: Ping from {call.Impact} site 0x{call.Site:x8}: entity {call.GetEntity(0)}");
        return 1;
    }

    public override void OnUnload()
    {
        foreach (EntityId spawned in _spawned)
        {
            // Each destroy is guarded on its own, so one failure does not stop the rest.
            try { Spawn.Destroy(spawned); } catch { /* already gone */ }
        }
    }

    [Subscribe(EventPriority.Normal)]
    private void OnSignal(ImpactSignalEvent e)
    {
        // Any other tag is ignored, so only the three watched tags are recorded and logged.
        if (e.Tag != TagSpawned && e.Tag != TagChain && e.Tag != TagProjectile)
        {
            return;
        }

        _signals.Add(e);
        Log.Info($"impactsample: signal 0x{e.Tag:x4} from {e.Impact} site 0x{e.Site:x8}: entity {e.AsEntity}");
    }

    // The demo: run signal_explosion, spawn a target, then run
    // chain_explosion next to it, and log what each step did.
    private async Task Demo()
    {
        // Never let a throw escape: it is logged instead.
        try
        {
            // Polls once per tick until the world is running.
            while (!Spawn.WorldRunning)
            {
                await Context.Scheduler.NextTick();
            }

            // Registered before any program runs, because the signal_explosion check counts Ping
            // calls.
            Abilities.Natives.Register("Ping", 1, Ping);

            await Steps(10);

            foreach ((string name, Guid program) in new[]
                     {
                         ("heal_over_time", HealOverTime),
                         ("chain_explosion", ChainExplosion),
                         ("signal_explosion", SignalExplosion),
                         ("signal_projectile", SignalProjectile),
                     })
            {
                // A null result is logged as FAIL, but the loop goes on to the remaining programs.
                ImpactProgramInfo? info = Abilities.Programs.Info(Abilities.IdOf(program));
                Log.Info(info == null
                    ? $"impactsample: FAIL program {name} {program} is not registered"
                    : $"impactsample: program {name} 0x{info.Id:x8}: {info.CodeWords} code words, {info.Variables} variables, from Kiln {info.FromKiln}");
            }

            EntityId anchor = Spawn.FindByName("Altar").FirstOrDefault();
            // With no Altar, or no inspect result, the demo returns here; the finally block still
            // runs.
            if (anchor.IsNone || Spawn.Inspect(anchor) is not { } anchorInfo)
            {
                Log.Warn("impactsample: no anchor; demo skipped");
                return;
            }

            // For example, an anchor at (100, 5, 200) gives a run position of (180, 6, 120).
            WorldPosition run = new(
                anchorInfo.Position.X + 80, anchorInfo.Position.Y + 1, anchorInfo.Position.Z - 80);

            _signals.Clear();
            EntityId made = await Abilities.RunProgram(
                SignalExplosion, run, new ImpactOptions { Tag = "impactsample" });
            // Recorded right away, so the finally block destroys it even if a later step throws.
            _spawned.Add(made);
            // Waits 20 ticks so that signals from the run can arrive before _signals is read.
            await Steps(20);

            ImpactSignalEvent? spawned = _signals.FirstOrDefault(s => s.Tag == TagSpawned);
            // PASS needs both a spawned-tag signal and at least one Ping call.
            Log.Info(spawned != null && _pings > 0
                ? $"impactsample: PASS signal_explosion: signal from self {spawned.AsEntity} (spawned {made}), Ping called {_pings}x"
                : $"impactsample: FAIL signal_explosion: signal {(spawned == null ? "missing" : "ok")}, Ping calls {_pings}");

            _signals.Clear();
            // Placed 30 units along X from the run position; the blast below goes 4 units short of
            // it, so a run X of 180 puts the victim at 210 and the blast at 206.
            WorldPosition placed = new(run.X + 30, run.Y, run.Z);
            var victim = await Spawn.Entity("Enemy_Vukah_Melee", placed,
                options: new SpawnOptions { Tag = "impactsample", Flags = SpawnFlags.StartDormant });
            _spawned.Add(victim);
            await Steps(5);

            EntityId blast = await Abilities.RunProgram(
                ChainExplosion, new WorldPosition(placed.X - 4, placed.Y, placed.Z),
                new ImpactOptions { Tag = "impactsample", Faction = 7 });
            _spawned.Add(blast);
            await Steps(20);

            ImpactSignalEvent? chained = _signals.FirstOrDefault(s => s.Tag == TagChain);
            // Only the presence of a chain-tag signal decides PASS here.
            Log.Info(chained != null
                ? $"impactsample: PASS chain_explosion: chained to {chained.AsEntity} (Vukah {victim})"
                : $"impactsample: FAIL chain_explosion: no chain signal (Vukah {victim}, explosion {blast})");
        }
        catch (Exception e)
        {
            Log.Error($"impactsample: demo threw {e}");
        }
        finally
        {
            // Everything the demo spawned is cleaned up.
            await Steps(5);
            // Runs after success, a throw or the no-anchor return. Clearing afterwards leaves
            // OnUnload nothing from this demo to destroy.
            foreach (EntityId spawned in _spawned)
            {
                try { Spawn.Destroy(spawned); } catch { /* already gone */ }
            }
            _spawned.Clear();
        }
    }

    private async Task Steps(int n)
    {
        // Each pass waits one tick; with n of 0 it returns without waiting.
        for (int i = 0; i < n; i++)
        {
            await Context.Scheduler.NextTick();
        }
    }
}
