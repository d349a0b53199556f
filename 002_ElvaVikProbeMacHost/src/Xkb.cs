using System;
using System.Runtime.InteropServices;

namespace ElvaVik.Probe.MacHost;

/// <summary>Minimal P/Invoke of libxkbcommon — enough to discover which X keysym produces
/// each printable character under the *current* (possibly non-US) keyboard layout, and
/// what modifiers are needed to reach it.</summary>
internal static class Xkb
{
    /// <summary>
    /// The versioned soname is what runtime packages install; the unversioned name usually ships
    /// only with development packages.
    /// </summary>
    private const string Lib = "libxkbcommon.so.0";

    /// <summary>Must stay byte-identical in layout to <c>struct xkb_rule_names</c> in
    /// libxkbcommon 1.x. The fields are five C string pointers, so they must be passed
    /// as real pointers, never as C# references.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RuleNames
    {
        /// <summary>
        /// A zero pointer in any field makes libxkbcommon use its default for that part.
        /// </summary>
        public nint rules;
        public nint model;
        public nint layout;
        public nint variant;
        public nint options;
    }

    /// <summary>
    /// Returns 0 on failure; each non-zero context needs one xkb_context_unref.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint xkb_context_new(int flags);

    [DllImport(Lib)]
    public static extern void xkb_context_unref(nint ctx);

    /// <summary>
    /// Returns 0 when no keymap can be compiled; a non-zero keymap needs one xkb_keymap_unref.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint xkb_keymap_new_from_names(
        nint ctx, ref RuleNames names, int flags);

    [DllImport(Lib)]
    public static extern void xkb_keymap_unref(nint keymap);

    /// <summary>
    /// The keycode range is inclusive at both ends, so loops must include the max.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint xkb_keymap_min_keycode(nint keymap);

    [DllImport(Lib)]
    public static extern uint xkb_keymap_max_keycode(nint keymap);

    /// <summary>
    /// Levels count from 0; a result of 0 means the key or layout index does not exist.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint xkb_keymap_num_levels_for_key(
        nint keymap, uint key, uint layout);

    /// <summary>Returns the keysym *list* at (key, layout, level). libxkbcommon writes a
    /// pointer to its own internal array through the out-param — it is not ours to free.
    /// A count of 0 means there is no keysym there.</summary>
    [DllImport(Lib)]
    public static unsafe extern int xkb_keymap_key_get_syms_by_level(
        nint keymap, uint key, uint layout, uint level, out uint* syms);

    /// <summary>Writes up to <paramref name="size"/> modifier masks that select this level
    /// for the key and returns how many were written. A mask of 0 means the level is
    /// reachable with *no* modifier.</summary>
    [DllImport(Lib)]
    public static unsafe extern nuint xkb_keymap_key_get_mods_for_level(
        nint keymap, uint key, uint layout, uint level, uint* masks, nuint size);

    /// <summary>The bit index of a named modifier ("Shift", "Mod5", …) in the keymap's own
    /// modifier mapping, or <c>XKB_MOD_INVALID</c> (0xFFFFFFFF) when it does not exist.</summary>
    [DllImport(Lib)]
    public static extern uint xkb_keymap_mod_get_index(nint keymap, string name);

    /// <summary>Maps a Unicode code point to its keysym. A pure table operation, no
    /// platform dependency.</summary>
    [DllImport(Lib)]
    public static extern uint xkb_utf32_to_keysym(uint ucs);
}
