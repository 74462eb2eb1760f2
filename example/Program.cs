using System;

// The start: the host loads the plugin as BepInEx would (settings from BepInEx/config/<GUID>.cfg
// under the working folder), then plays the game's part around one character.
Host.StartGame(profileId: 1);
Host.LoadPlugins();

Console.WriteLine("-- spawn");
var zdo = new ZDO();
var me = Host.Spawn(zdo);
for (int i = 0; i < 16; i++) Host.Frame(me);
Console.WriteLine(Host.Wears(me));

Console.WriteLine("-- death");
me.GetComponent<Player>().OnDeath();
Host.Frame(me);
Console.WriteLine(Host.Wears(me));
UnityEngine.Object.Destroy(me);

Console.WriteLine("-- respawn");
zdo = new ZDO();
me = Host.Spawn(zdo);
for (int i = 0; i < 16; i++) Host.Frame(me);
Console.WriteLine(Host.Wears(me));

Console.WriteLine("-- another player, on the same ZDO as another client sees it");
var other = Host.MakePlayer("Other player", zdo, owner: false);
Host.Frame(other);
Console.WriteLine(Host.Wears(other));

Console.WriteLine("-- the character menu");
UnityEngine.Object.Destroy(me);
UnityEngine.Object.Destroy(other);
var menu = new FejdStartup { m_playerInstance = Host.MakePlayer("Preview", null, owner: false) };
menu.SetupCharacterPreview(Game.instance.GetPlayerProfile());
Host.Frame(menu.m_playerInstance);
Console.WriteLine(Host.Wears(menu.m_playerInstance));
