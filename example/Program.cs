/*
 * The host's part, and no more: registers and loads the mod, loads one room of the pack
 * ("midato/blizzard") through the level loader, runs 60 frames, prints each entity of the room
 * and unloads the mod.
 */
using Celeste;
using Celeste.Mod;
using CelesteDemoHelp;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Globalization;
using System.IO;

Engine.ContentDirectory = AppContext.BaseDirectory;
GFX.Game = Atlas.FromDirectory(Path.Combine(Engine.ContentDirectory, "Graphics", "Atlases", "Gameplay"));

DemoModule module = new DemoModule();
module.Metadata.Name = "CelesteDemoHelp";
module.Metadata.Version = new Version(1, 0, 0);
Everest.Register(module);
module.Load();
module.LoadContent(true);

// The Solids string is 22 rows of 80 empty tiles, each ended by a newline, then one row of 80
// solid tiles. That makes 23 rows of 8 px, giving the 184 px height, and 80 tiles of 8 px, giving
// the 640 px width, so the only floor spans y 176 to 184, below the spawn at y 160.
LevelData room = new LevelData
{
    Name = "a-1",
    Bounds = new Rectangle(0, 0, 640, 184),
    Solids = new string('0', 22 * 80).Replace(new string('0', 80), new string('0', 80) + "\n") + new string('1', 80)
};
room.Spawns.Add(new Vector2(20, 160));
string[] names = { "booster", "torch", "lockBlock", "fallingBlock", "heartGem", "invisibleBarrier", "respawnTargetTrigger", "spinner" };
Vector2[] positions = { new(100, 80), new(200, 120), new(300, 40), new(40, 160), new(500, 100), new(600, 0), new(64, 64), new(160, 96) };
// Size 0x0 is given to entities whose stock types set their own collider; the lock block, falling
// block, barrier and trigger take Width and Height as their box.
Point[] sizes = { new(0, 0), new(0, 0), new(16, 32), new(24, 16), new(0, 0), new(8, 32), new(32, 48), new(0, 0) };
for (int i = 0; i < names.Length; i++)
{
    // IDs counted from 1 keep each EntityID in room a-1 distinct, and those IDs are what
    // Session.DoNotLoad matches on.
    room.Entities.Add(new EntityData { Name = names[i], Position = positions[i], Width = sizes[i].X, Height = sizes[i].Y, ID = i + 1 });
}

Engine.Scene = new LevelLoader(new Session(new AreaKey("midato/blizzard/1")) { LevelData = room });
for (int frame = 0; frame < 60; frame++)
{
    Engine.Update();
}

// LevelLoader.Begin replaces Engine.Scene with the Level it built, so once it has run this loop
// lists that room's entities.
foreach (Entity entity in Engine.Scene)
{
    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} at ({1},{2}) size {3}x{4}", entity.GetType().Name, entity.X, entity.Y, entity.Width, entity.Height));
}

module.Unload();
