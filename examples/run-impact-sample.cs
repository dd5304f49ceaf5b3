/*
 * Loads the sample mod beside an Altar, runs 70 ticks, then unloads it.
 */
#:project ../src/samples/impact-plugin/ImpactSample.csproj
using ImpactSample;
using Kiln;

Host.Start(true, ("Altar", new WorldPosition(0, 0, 0)));
var mod = new ImpactSampleMod();
Host.Load(mod);
Host.Run(70);
mod.OnUnload();
