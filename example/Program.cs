// The host's part, and no more: a Valheim dedicated server with BepInEx, as far as Regrove needs one.
// It stands up the stand-in server world, loads the plug-in the way BepInEx does, runs the server's
// frames, and does what players would: fells a tree, breaks its stump, and leaves another stump
// standing until it grows back. Its settings file is written to BepInEx/config.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Regrove;
using UnityEngine;

DedicatedServer.Start(point => point.z < 2000f ? Heightmap.Biome.Meadows : Heightmap.Biome.Swamp);
Chainloader.Start(typeof(Plugin).Assembly);

void Run(float seconds, float frame = 0.1f)
{
    for (float t = 0f; t < seconds; t += frame) MonoBehaviour.RunFrame(frame);
}
ZDO Spawn(string prefab, Vector3 at) => ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
string Name(ZDO zdo) => ZNetScene.instance.GetPrefab(zdo.GetPrefab()).name;

Run(1f);
var spot = new Vector3(10f, 0f, 10f);
ZDO beech = Spawn("Beech1", spot);
Console.WriteLine($"-- A player fells {Name(beech)} at {spot}: the tree goes, its stump stays");
ZDOMan.instance.DestroyZDO(beech);
ZDO stump = Spawn("Beech_Stub", spot);
Run(2f);
Console.WriteLine($"-- The player breaks {Name(stump)}");
ZDOMan.instance.DestroyZDO(stump);
Run(6f);

var left = new Vector3(300f, 0f, -40f);
ZDO old = Spawn("Pinetree_01_Stub", left);
Console.WriteLine($"-- {Name(old)} at {left} is left standing; the server runs on for 3 in-game days and more");
Run(2f * 3600f, 1f);

Console.WriteLine("-- The world's objects:");
foreach (ZDO zdo in ZDOMan.instance.m_objectsBySector.Where(s => s != null).SelectMany(s => s))
    Console.WriteLine($"   {Name(zdo)} at {zdo.GetPosition()}{(zdo.GetBool("regrove_planted".GetStableHashCode()) ? ", planted by Regrove" : "")}");
