using System.Diagnostics;
using BepInEx;
using Gnomes.Net;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace Gnomes;

[BepInProcess("Streets of Rogue 2.exe")]
[BepInDependency("com.rlabrecque.steamworks.net", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("galtetro.DevelopersMenu", BepInDependency.DependencyFlags.SoftDependency)]
public partial class Plugin
{
}
