// Stand-in for the game with BepInEx 5 installed, which can't be had here; it does the host's part
// and no more. It loads the assemblies under <game folder>/BepInEx/plugins, creates each plug-in
// after those its BepInDependency names, lists it in Chainloader.PluginInfos and calls its Awake;
// once all are awake it calls each one's Start, as Unity does before the first frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

string game = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "game");
Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
ManualLogSource log = new ManualLogSource("BepInEx");
Dictionary<string, Type> types = new Dictionary<string, Type>();
foreach (string file in Directory.GetFiles(Path.Combine(game, "BepInEx", "plugins"), "*.dll", SearchOption.AllDirectories))
{
    Assembly asm;
    try { asm = Assembly.LoadFrom(file); }
    catch (BadImageFormatException) { continue; }   // not a .NET assembly
    foreach (Type t in asm.GetTypes())
        if (t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta)
            types[meta.GUID] = t;
}

List<BaseUnityPlugin> created = new List<BaseUnityPlugin>();
foreach (Type t in types.Values) Load(t);
foreach (BaseUnityPlugin plugin in created) Call(plugin, "Start");

void Load(Type t)
{
    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
    if (Chainloader.PluginInfos.ContainsKey(meta.GUID)) return;
    foreach (BepInDependency dep in t.GetCustomAttributes<BepInDependency>())
        if (types.TryGetValue(dep.DependencyGUID, out Type target)) Load(target);

    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
    BaseUnityPlugin plugin = (BaseUnityPlugin)Activator.CreateInstance(t);
    Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = plugin };
    created.Add(plugin);
    Call(plugin, "Awake");
}

// Unity finds Awake and Start by name, private or not; a class may have neither.
void Call(BaseUnityPlugin plugin, string name)
{
    try
    {
        plugin.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
    }
    catch (TargetInvocationException ex)
    {
        log.LogError(name + " of " + plugin.GetType().GetCustomAttribute<BepInPlugin>().Name + " failed: " + ex.InnerException);
    }
}
