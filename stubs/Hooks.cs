/*
 * Stand-in for the mod loader's generated hooks (On.*): for each hooked member an event whose
 * handlers run as a chain, the last added first, ending in the member's own body.
 */
using Microsoft.Xna.Framework;
using System;

namespace On
{
    internal static class HookChain
    {
        /// <summary>
        /// Hooks act only where stub code passes a member's body through these Call methods, such
        /// as Entity.Render; MonoMod's hooks patch the member itself, so they run on every call
        /// from anywhere.
        /// </summary>
        internal static TOrig Build<TOrig>(Delegate hooks, TOrig body, Func<Delegate, TOrig, TOrig> wrap) where TOrig : Delegate
        {
            TOrig chain = body;
            foreach (Delegate hook in hooks?.GetInvocationList() ?? new Delegate[0])
            {
                chain = wrap(hook, chain);
            }
            return chain;
        }
    }
}

namespace On.Celeste
{
    public static class Player
    {
        public delegate void orig_OnCollideH(global::Celeste.Player self, global::Celeste.CollisionData data);
        public delegate void hook_OnCollideH(orig_OnCollideH orig, global::Celeste.Player self, global::Celeste.CollisionData data);
        public static event hook_OnCollideH OnCollideH;

        internal static void CallOnCollideH(orig_OnCollideH body, global::Celeste.Player self, global::Celeste.CollisionData data)
        {
            HookChain.Build<orig_OnCollideH>(OnCollideH, body, (hook, next) => (s, d) => ((hook_OnCollideH)hook)(next, s, d))(self, data);
        }
    }

    public static class Snow3D
    {
        public delegate void orig_ctor(global::Celeste.Snow3D self, global::Celeste.MountainModel model);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.Snow3D self, global::Celeste.MountainModel model);
        public delegate void orig_Update(global::Celeste.Snow3D self);
        public delegate void hook_Update(orig_Update orig, global::Celeste.Snow3D self);
        public static event hook_ctor ctor;
        public static event hook_Update Update;

        internal static void CallCtor(orig_ctor body, global::Celeste.Snow3D self, global::Celeste.MountainModel model)
        {
            HookChain.Build<orig_ctor>(ctor, body, (hook, next) => (s, m) => ((hook_ctor)hook)(next, s, m))(self, model);
        }

        internal static void CallUpdate(orig_Update body, global::Celeste.Snow3D self)
        {
            HookChain.Build<orig_Update>(Update, body, (hook, next) => s => ((hook_Update)hook)(next, s))(self);
        }
    }

    public static class Poem
    {
        public delegate void orig_ctor(global::Celeste.Poem self, string text, int heartIndex, float heartAlpha);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.Poem self, string text, int heartIndex, float heartAlpha);
        public static event hook_ctor ctor;

        internal static void CallCtor(orig_ctor body, global::Celeste.Poem self, string text, int heartIndex, float heartAlpha)
        {
            HookChain.Build<orig_ctor>(ctor, body, (hook, next) => (s, t, i, a) => ((hook_ctor)hook)(next, s, t, i, a))(self, text, heartIndex, heartAlpha);
        }
    }

    public static class Commands
    {
        public delegate void orig_CmdGiveKey();
        public delegate void hook_CmdGiveKey(orig_CmdGiveKey orig);
        public static event hook_CmdGiveKey CmdGiveKey;

        internal static void CallCmdGiveKey(orig_CmdGiveKey body)
        {
            HookChain.Build<orig_CmdGiveKey>(CmdGiveKey, body, (hook, next) => () => ((hook_CmdGiveKey)hook)(next))();
        }
    }

    public static class Dialog
    {
        public delegate string orig_Get(string name, global::Celeste.Language language);
        public delegate string hook_Get(orig_Get orig, string name, global::Celeste.Language language);
        public static event hook_Get Get;

        internal static string CallGet(orig_Get body, string name, global::Celeste.Language language)
        {
            return HookChain.Build<orig_Get>(Get, body, (hook, next) => (n, l) => ((hook_Get)hook)(next, n, l))(name, language);
        }
    }
}

namespace On.Celeste.Editor
{
    public static class MapEditor
    {
        public delegate void orig_ctor(global::Celeste.Editor.MapEditor self, global::Celeste.AreaKey area, bool reloadMapData);
        public delegate void hook_ctor(orig_ctor orig, global::Celeste.Editor.MapEditor self, global::Celeste.AreaKey area, bool reloadMapData);
        public delegate void orig_LoadLevel(global::Celeste.Editor.MapEditor self, global::Celeste.Editor.LevelTemplate level, Vector2 at);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, global::Celeste.Editor.MapEditor self, global::Celeste.Editor.LevelTemplate level, Vector2 at);
        public static event hook_ctor ctor;
        public static event hook_LoadLevel LoadLevel;

        internal static void CallCtor(orig_ctor body, global::Celeste.Editor.MapEditor self, global::Celeste.AreaKey area, bool reloadMapData)
        {
            HookChain.Build<orig_ctor>(ctor, body, (hook, next) => (s, a, r) => ((hook_ctor)hook)(next, s, a, r))(self, area, reloadMapData);
        }

        internal static void CallLoadLevel(orig_LoadLevel body, global::Celeste.Editor.MapEditor self, global::Celeste.Editor.LevelTemplate level, Vector2 at)
        {
            HookChain.Build<orig_LoadLevel>(LoadLevel, body, (hook, next) => (s, l, p) => ((hook_LoadLevel)hook)(next, s, l, p))(self, level, at);
        }
    }
}

namespace On.Monocle
{
    public static class Entity
    {
        public delegate void orig_Render(global::Monocle.Entity self);
        public delegate void hook_Render(orig_Render orig, global::Monocle.Entity self);
        public delegate void orig_DebugRender(global::Monocle.Entity self, global::Monocle.Camera camera);
        public delegate void hook_DebugRender(orig_DebugRender orig, global::Monocle.Entity self, global::Monocle.Camera camera);
        public static event hook_Render Render;
        public static event hook_DebugRender DebugRender;

        internal static void CallRender(orig_Render body, global::Monocle.Entity self)
        {
            HookChain.Build<orig_Render>(Render, body, (hook, next) => s => ((hook_Render)hook)(next, s))(self);
        }

        internal static void CallDebugRender(orig_DebugRender body, global::Monocle.Entity self, global::Monocle.Camera camera)
        {
            HookChain.Build<orig_DebugRender>(DebugRender, body, (hook, next) => (s, c) => ((hook_DebugRender)hook)(next, s, c))(self, camera);
        }
    }

    public static class Draw
    {
        public delegate void orig_Circle_Vector2_float_Color_int(Vector2 position, float radius, Color color, int resolution);
        public delegate void hook_Circle_Vector2_float_Color_int(orig_Circle_Vector2_float_Color_int orig, Vector2 position, float radius, Color color, int resolution);
        public static event hook_Circle_Vector2_float_Color_int Circle_Vector2_float_Color_int;

        internal static void CallCircle(orig_Circle_Vector2_float_Color_int body, Vector2 position, float radius, Color color, int resolution)
        {
            HookChain.Build<orig_Circle_Vector2_float_Color_int>(Circle_Vector2_float_Color_int, body, (hook, next) => (p, r, c, res) => ((hook_Circle_Vector2_float_Color_int)hook)(next, p, r, c, res))(position, radius, color, resolution);
        }
    }
}
