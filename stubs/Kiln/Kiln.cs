// A stand-in for the Kiln mod host and its game world, not Kiln: the members the Impact sample
// calls, over an in-memory world, and the host's part that loads a mod and moves the world on.
using System.Numerics;
using System.Reflection;

namespace Kiln;

public abstract class Mod
{
    public virtual void OnLoad() { }

    public virtual void OnUnload() { }
}

public enum EventPriority { Low, Normal, High }

public sealed class SubscribeAttribute(EventPriority priority) : Attribute
{
    public EventPriority Priority => priority;
}

public static class Log
{
    public static void Info(string message) => Console.WriteLine($"[info] {message}");
    public static void Warn(string message) => Console.WriteLine($"[warn] {message}");
    public static void Error(string message) => Console.WriteLine($"[error] {message}");
}

public readonly record struct EntityId(int Value)
{
    public bool IsNone => Value == 0;

    public override string ToString() => $"#{Value}";
}

public readonly record struct WorldPosition(float X, float Y, float Z);

public sealed record EntityInfo(string Name, WorldPosition Position);

public enum SpawnFlags { None, StartDormant }

public sealed record SpawnOptions(string? Tag = null, SpawnFlags Flags = default);

public sealed record ImpactOptions(string? Tag = null, int Faction = 0);

public static class Spawn
{
    public static bool WorldRunning => Host.Running;

    public static IEnumerable<EntityId> FindByName(string name) =>
        Host.Entities.Where(e => e.Value.Name == name).Select(e => e.Key);

    public static EntityInfo? Inspect(EntityId id) => Host.Entities.GetValueOrDefault(id);

    public static Task<EntityId> Entity(string name, WorldPosition at, SpawnOptions? options = null) =>
        Task.FromResult(Host.Add(name, at));

    public static void Destroy(EntityId id)
    {
        if (!Host.Entities.Remove(id))
        {
            throw new InvalidOperationException($"no entity {id}");
        }
    }
}

public static class Context
{
    public static class Scheduler
    {
        public static Task NextTick() => Host.Tick.Task;
    }
}

public sealed record ImpactProgramInfo(uint Id, int CodeWords, int Variables, bool FromKiln);

public sealed record NativeInvocation(EntityId Impact, uint Site, EntityId[] Entities)
{
    public EntityId GetEntity(int i) => Entities[i];
}

public sealed record ImpactSignalEvent(uint Tag, EntityId Impact, uint Site, EntityId AsEntity);

public static class Abilities
{
    public static bool Available => Host.AbilitiesOn;

    public static uint IdOf(Guid program) => BitConverter.ToUInt32(program.ToByteArray());

    public static Task<EntityId> RunProgram(Guid program, WorldPosition at, ImpactOptions? options = null)
    {
        string[] words = Host.Programs.GetValueOrDefault(IdOf(program)).Words
            ?? throw new InvalidOperationException($"program {program} is not registered");
        EntityId impact = Host.Add("impact", at);
        Host.Started.Add((impact, words));
        return Task.FromResult(impact);
    }

    public static class Programs
    {
        public static ImpactProgramInfo? Info(uint id) => Host.Programs.GetValueOrDefault(id).Info;
    }

    public static class Natives
    {
        public static void Register(string name, int args, Func<NativeInvocation, byte> handler) =>
            Host.Natives[name] = handler;
    }
}

// The host's part: what Kiln does around a mod.
public static class Host
{
    internal static readonly Dictionary<EntityId, EntityInfo> Entities = new();
    internal static readonly Dictionary<uint, (ImpactProgramInfo Info, string[] Words)> Programs = new();
    internal static readonly Dictionary<string, Func<NativeInvocation, byte>> Natives = new();
    internal static readonly List<(EntityId Impact, string[] Words)> Started = new();
    internal static bool Running, AbilitiesOn;
    internal static TaskCompletionSource Tick = new();
    private static readonly List<(MethodInfo Method, Mod Mod)> _handlers = new();
    private static int _lastId;

    public static void Start(bool abilities, params (string Name, WorldPosition At)[] world)
    {
        // Mods run on the host's thread: an await resumes inside the tick.
        SynchronizationContext.SetSynchronizationContext(null);
        Entities.Clear();
        Programs.Clear();
        Natives.Clear();
        Started.Clear();
        _handlers.Clear();
        _lastId = 0;
        Running = false;
        AbilitiesOn = abilities;
        Tick = new();
        foreach ((string name, WorldPosition at) in world)
        {
            Add(name, at);
        }
    }

    public static void Load(Mod mod)
    {
        if (AbilitiesOn)
        {
            string dir = Path.Combine(Path.GetDirectoryName(mod.GetType().Assembly.Location)!, "programs");
            foreach (string file in Directory.GetFiles(dir, "*.impact"))
            {
                // The GUID, then a code word a line; a variable is no code word.
                string[] lines = File.ReadAllLines(file);
                string[] words = lines.Skip(1).Where(l => !l.StartsWith("var ")).ToArray();
                uint id = Abilities.IdOf(Guid.Parse(lines[0]));
                Programs[id] = (new ImpactProgramInfo(id, words.Length, lines.Length - 1 - words.Length, true), words);
            }
        }

        _handlers.AddRange(mod.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => m.IsDefined(typeof(SubscribeAttribute))).Select(m => (m, mod)));

        mod.OnLoad();
    }

    public static void Run(int ticks)
    {
        Running = true;
        for (int i = 0; i < ticks; i++)
        {
            var started = Started.ToList();
            Started.Clear();
            foreach ((EntityId impact, string[] words) in started)
            {
                for (int site = 0; site < words.Length; site++)
                {
                    string[] word = words[site].Split(' ');
                    EntityId entity = word[^1] == "nearest" ? Nearest(impact) : impact;
                    if (word[0] == "call")
                    {
                        Natives[word[1]](new NativeInvocation(impact, (uint)site, [entity]));
                    }
                    else
                    {
                        Post(new ImpactSignalEvent(Convert.ToUInt32(word[1], 16), impact, (uint)site, entity));
                    }
                }
            }

            // A fresh task first, so that what resumes now waits for the tick after.
            TaskCompletionSource tick = Tick;
            Tick = new();
            tick.SetResult();
        }
    }

    internal static EntityId Add(string name, WorldPosition at)
    {
        EntityId id = new(++_lastId);
        Entities[id] = new EntityInfo(name, at);
        return id;
    }

    private static EntityId Nearest(EntityId from)
    {
        Vector3 At(EntityId id) => new(Entities[id].Position.X, Entities[id].Position.Y, Entities[id].Position.Z);
        return Entities.Keys.Where(id => id != from).MinBy(id => Vector3.Distance(At(id), At(from)));
    }

    private static void Post(object e)
    {
        foreach (var handler in _handlers.Where(h => h.Method.GetParameters()[0].ParameterType.IsInstanceOfType(e))
            .OrderByDescending(h => h.Method.GetCustomAttribute<SubscribeAttribute>()!.Priority))
        {
            handler.Method.Invoke(handler.Mod, [e]);
        }
    }
}
