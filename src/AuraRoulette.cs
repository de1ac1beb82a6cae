/*
 * Draws two IMGUI views scaled from a 1280 × 720 reference: an aura reveal lasting ten seconds and
 * a team status panel. Draw keeps no animation state; every frame is derived from the time elapsed
 * since 4 s before revealAt, so a strip of sixteen aura slots eases to a stop on the selected one,
 * then its description and a ring burst appear. DrawStatus pages through the team's active auras
 * four at a time. Both build shared styles and textures lazily through Initialize, and Dispose
 * destroys those textures and the cached icons.
 */
using UnityEngine; using System; using System.Collections.Generic;
namespace MonsterLure;
/// <summary>Moment local de l’obtention : symboles d’abord, puis révélation symbole+couleur+mot+effet. Les données attribuées ne sont jamais modifiées.</summary>
internal sealed class AuraRoulette : IDisposable
{
    /// <summary>
    /// _icons caches one texture per aura index, created on first draw and released in Dispose.
    /// </summary>
    private GUIStyle _title, _name, _detail; private Texture2D _glow, _ring; private readonly Texture2D[] _icons = new Texture2D[AuraRules.Count];
    internal void Draw(int selected, float revealAt)
    {
        // Ages 0 to 4 spin, 4 onward reveal; nothing draws past 10 s, before the start, or for a
        // negative selected.
        var age = Time.unscaledTime - (revealAt - 4);
        if (selected < 0 || age < 0 || age > 10) return;
        // Alpha fades in over the first third of a second and out over the last second; unit maps
        // reference pixels to the screen, e.g. 1920 × 1080 gives 1.5.
        Initialize(); var alpha = Mathf.Clamp01(age * 3) * Mathf.Clamp01(10 - age); var unit = Mathf.Min(Screen.width / 1280f, Screen.height / 720f);
        var old = GUI.matrix; var oldColor = GUI.color;
        // The origin moves to the top centre, 16% down, so x = 0 is the screen's middle in
        // reference units.
        GUI.matrix = Matrix4x4.TRS(new Vector3(Screen.width / 2f, Screen.height * .16f, 0), Quaternion.identity, Vector3.one * unit);
        try {
            // Ease-out quartic from 0 to 48 + selected; 48 is three full laps of 16, so the strip
            // ends on selected. With selected 5 at age 2, t = .5 and stop = 53 × .9375 ≈ 49.69,
            // pointing at 50 % 16 = 2.
            var settled = age >= 4; var t = Mathf.Clamp01(age / 4); var stop = (48 + selected) * (1 - Mathf.Pow(1 - t, 4));
            var pointed = Mathf.RoundToInt(stop) % AuraRules.Count; var reveal = Mathf.Clamp01((age - 4) / .8f);
            var current = Color.Lerp(TeamAuras.Colors[settled ? selected : pointed], Color.white, .25f);
            Glow(new Vector2(0, 95), 760, current, alpha * .18f);
            Fill(new Rect(-300, 0, 600, 202), new Color(.025f, .035f, .065f, .94f), alpha);
            DrawFrame(age, settled, current, alpha);
            // Twenty dots orbit an ellipse around the panel, rainbow while spinning and in the
            // aura colour once settled.
            for (var i = 0; i < 20; i++) { var angle = i * 2.39996f + age * .32f; var pos = new Vector2(Mathf.Cos(angle) * (312 + 12 * Mathf.Sin(angle * 3)), 100 + Mathf.Sin(angle) * 120); var color = settled ? current : Color.HSVToRGB(Mathf.Repeat(i / 20f + age * .12f, 1), .65f, 1); Glow(pos, 9 + 5 * Mathf.Sin(angle), color, alpha * .7f); }
            Label(new Rect(-280, 12, 560, 22), settled ? "AURA OBTENUE" : "ÉVEIL DE VOTRE AURA", _title, Color.white, alpha);
            // The group clips slots to the 560 × 106 strip and offsets coordinates; EndGroup sits
            // in finally so the GUI group stack stays balanced.
            GUI.BeginGroup(new Rect(-280, 42, 560, 106)); try {
                var center = Mathf.FloorToInt(stop);
                for (var slot = center - 3; slot <= center + 3; slot++) {
                    // The double modulo wraps negative slots: at stop 0, slot -3 gives id 13. x is
                    // 280, the strip middle, when slot equals stop, and near falls from 1 there to
                    // 0 at 270 px away.
                    var id = (slot % AuraRules.Count + AuraRules.Count) % AuraRules.Count; var x = 280 + (slot - stop) * 112; var near = Mathf.Clamp01(1 - Mathf.Abs(x - 280) / 270);
                    // Once settled, every slot but the centre one, now the selected aura, fades by
                    // up to 70% as reveal grows.
                    var slotAlpha = alpha * (settled && slot != center ? 1 - reveal * .7f : 1);
                    var slotColor = Color.Lerp(TeamAuras.Colors[id], Color.white, .2f);
                    Fill(new Rect(x - 51, 2, 102, 100), Color.Lerp(new Color(.05f, .065f, .1f), slotColor, .12f * near), slotAlpha);
                    DrawOrb(new Vector2(x, 36), id, age, slotAlpha * (.3f + .7f * near));
                    Label(new Rect(x - 50, 72, 100, 23), TeamAuras.Names[id], _name, Color.Lerp(slotColor, Color.white, .5f), slotAlpha * (.4f + .6f * near));
                }
            } finally { GUI.EndGroup(); }
            // A ring centred on the middle orb (group y 36 + 42 = 78) widens from 70 to 230 and
            // fades out during the reveal.
            if (settled && reveal < 1) { var extent = 70 + reveal * 160; GUI.color = new Color(current.r, current.g, current.b, alpha * (1 - reveal) * .6f); GUI.DrawTexture(new Rect(-extent / 2, 78 - extent / 2, extent, extent), _ring); }
            // These bars frame the centre slot, which spans x -51 to 51.
            Fill(new Rect(-52, 42, 2, 104), settled ? current : Color.white, alpha * .8f); Fill(new Rect(50, 42, 2, 104), settled ? current : Color.white, alpha * .8f); Fill(new Rect(-52, 145, 104, 3), settled ? current : Color.white, alpha);
            Label(new Rect(-280, 157, 560, 23), settled ? AuraRules.Describe(selected, false) : "Attribution en cours…", _detail, Color.white, alpha);
            if (settled) Label(new Rect(-280, 181, 560, 16), "EFFET PARTAGÉ AVEC L'ÉQUIPE", _title, new Color(.65f, .72f, .83f), alpha);
        } finally { GUI.matrix = old; GUI.color = oldColor; }
    }
    /// <summary>
    /// The given alpha replaces the colour's own alpha; Fill instead multiplies by it.
    /// </summary>
    private void Glow(Vector2 center, float size, Color color, float alpha) { GUI.color = new Color(color.r, color.g, color.b, alpha); GUI.DrawTexture(new Rect(center.x - size / 2, center.y - size / 2, size, size), _glow); }
    private void DrawOrb(Vector2 center, int aura, float time, float alpha) {
        if (_icons[aura] == null) _icons[aura] = AuraIcon.Create(aura);
        // Aura 15 cycles its hue instead of using a fixed colour, a full turn about every 6.7 s.
        var color = Color.Lerp(TeamAuras.Colors[aura], Color.white, .15f); if (aura == 15) color = Color.HSVToRGB(Mathf.Repeat(time * .15f, 1), .65f, 1);
        Glow(center, 76, color, alpha * .85f); GUI.color = new Color(1, 1, 1, alpha); GUI.DrawTexture(new Rect(center.x - 26, center.y - 26, 52, 52), _icons[aura]);
    }
    private static void DrawFrame(float time, bool settled, Color accent, float alpha)
    {
        // Top and bottom edges use 60 pieces of 10 px, sides 20; while spinning each piece takes a
        // hue drifting with time, once settled all take accent.
        for (var i = 0; i < 60; i++) { var color = settled ? accent : Color.HSVToRGB(Mathf.Repeat(i / 60f - time * .18f, 1), .65f, 1); var shine = .55f + .2f * Mathf.Sin(i * .15f - time * 2); Fill(new Rect(-300 + i * 10, 0, 10, 2), color, alpha * shine); Fill(new Rect(290 - i * 10, 200, 10, 2), color, alpha * shine); }
        for (var i = 0; i < 20; i++) { var color = settled ? accent : Color.HSVToRGB(Mathf.Repeat(i / 20f + time * .18f, 1), .65f, 1); Fill(new Rect(-300, i * 10, 2, 10), color, alpha * .65f); Fill(new Rect(298, 190 - i * 10, 2, 10), color, alpha * .65f); }
    }
    internal void DrawStatus(int aura, bool[] active, bool[] links, bool dead, string panelStyle)
    {
        // Styles are built once; _statusSmall copies _statusText, so it must be created after it.
        Initialize(); if (_statusTitle == null) _statusTitle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft }; if (_statusText == null) _statusText = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, alignment = TextAnchor.MiddleLeft }; if (_statusSmall == null) _statusSmall = new GUIStyle(_statusText) { fontSize = 11 };
        // Active auras are paged four at a time, switching every 8 s; visible is at least 1 so an
        // empty list still leaves room for its message. With six active, the pages hold 4 and 2
        // rows, heights 416 and 304.
        var count = 0; for (var i = 0; i < active.Length; i++) if (active[i]) count++; var groups = Math.Max(1, (count + 3) / 4); var visibleGroup = (int)(Time.unscaledTime / 8) % groups; var visible = Math.Max(1, Math.Min(4, count - visibleGroup * 4)); var height = 192 + visible * 56;
        var unit = Mathf.Min(Screen.width / 1280f, Screen.height / 720f); var old = GUI.matrix; var oldColor = GUI.color;
        // The 320-wide panel sits 334 reference px from the right edge, 34% down the screen.
        GUI.matrix = Matrix4x4.TRS(new Vector3(Screen.width - 334 * unit, Screen.height * .34f, 0), Quaternion.identity, Vector3.one * unit);
        try {
            var local = Color.Lerp(TeamAuras.Colors[aura], Color.white, .30f);
            // "Sans fond" hides the background and stripe, "Discret" dims them, and any other
            // value draws them in full.
            var panelPaint = panelStyle == "Sans fond" ? 0f : (panelStyle == "Discret" ? .22f : .90f); var strokePaint = panelStyle == "Sans fond" ? 0f : (panelStyle == "Discret" ? .30f : 1f);
            Fill(new Rect(0, 0, 320, height), new Color(.025f, .035f, .065f, panelPaint), 1f); Fill(new Rect(0, 0, 3, height), local, strokePaint);
            Label(new Rect(16, 10, 288, 26), TeamAuras.Names[aura] + " · " + AuraRules.Powers[aura], _statusTitle, local, 1f);
            Label(new Rect(16, 40, 288, 36), AuraRules.Describe(aura, links[aura]), _statusText, Color.white, 1f);
            // links is indexed with the same aura indices as active, so it needs at least as many
            // entries.
            var linkText = links[aura] ? "LIEN ACTIF" : "LIEN AVEC UNE AUTRE COULEUR"; Label(new Rect(16, 79, 288, 36), linkText + " · " + AuraRules.Describe(aura, true), _statusSmall, links[aura] ? new Color(.45f, 1, .75f) : new Color(.72f, .78f, .87f), 1f);
            Label(new Rect(16, 119, 288, 18), dead ? "Votre aura est suspendue pendant la mort" : "Effet d'équipe · couleurs identiques non cumulées", _statusSmall, new Color(.70f, .77f, .85f), 1f);
            Fill(new Rect(16, 142, 288, 1), local, .3f * strokePaint); Label(new Rect(16, 148, 288, 20), "POUVOIRS ACTIFS DE L'ÉQUIPE", _statusSmall, Color.white, 1f);
            // index counts every active aura, but only those on the current page are drawn, 56 px
            // apart from y 174.
            var rowY = 174f; var index = 0; for (var i = 0; i < active.Length; i++) if (active[i]) { var current = index++; if (current < visibleGroup * 4 || current >= (visibleGroup + 1) * 4) continue; var color = Color.Lerp(TeamAuras.Colors[i], Color.white, .4f); Label(new Rect(16, rowY, 288, 18), TeamAuras.Names[i] + (links[i] ? " · lien actif" : ""), _statusSmall, color, 1f); Label(new Rect(16, rowY + 18, 288, 34), AuraRules.Describe(i, links[i]), _statusText, Color.white, 1f); rowY += 56; }
            if (count == 0) Label(new Rect(16, rowY, 288, 32), "Aucun porteur vivant", _statusText, Color.white, 1f);
            if (groups > 1) Label(new Rect(16, height - 19, 288, 18), string.Format("Équipe {0}/{1} · changement toutes les 8 s", visibleGroup + 1, groups), _statusSmall, new Color(.70f, .77f, .85f), 1f);
        } finally { GUI.matrix = old; GUI.color = oldColor; }
    }
    private GUIStyle _statusTitle, _statusText, _statusSmall;
    private void Initialize()
    {
        // _glow serves as the flag for every lazily built style and texture, since all are set in
        // the same pass.
        if (_glow != null) return;
        // GUI.skin can only be used during OnGUI, so these styles are made on the first draw call.
        _title = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 11, fontStyle = FontStyle.Bold }; _name = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14, fontStyle = FontStyle.Bold }; _detail = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 15 };
        // Radial falloff: alpha is (1 - d)² for distance d from the centre, 1 at the middle and
        // .25 halfway out.
        _glow = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp }; for (var y = 0; y < 64; y++) for (var x = 0; x < 64; x++) { var distance = new Vector2((x - 31.5f) / 31.5f, (y - 31.5f) / 31.5f).magnitude; var fade = Mathf.Clamp01(1 - distance); _glow.SetPixel(x, y, new Color(1, 1, 1, fade * fade)); } _glow.Apply(false, true);
        // A thin Gaussian band at 83% of the radius: alpha 1 there, about .37 at 85.5%.
        _ring = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp }; for (var y = 0; y < 128; y++) for (var x = 0; x < 128; x++) { var distance = new Vector2((x - 63.5f) / 63.5f, (y - 63.5f) / 63.5f).magnitude; var edge = (distance - .83f) / .025f; _ring.SetPixel(x, y, new Color(1, 1, 1, Mathf.Exp(-edge * edge))); } _ring.Apply(false, true);
    }
    private static void Fill(Rect rect, Color color, float alpha) { GUI.color = new Color(color.r, color.g, color.b, color.a * alpha); GUI.DrawTexture(rect, Texture2D.whiteTexture); }
    private static void Label(Rect rect, string text, GUIStyle style, Color color, float alpha) { GUI.color = new Color(color.r, color.g, color.b, alpha); GUI.Label(rect, text, style); }
    /// <summary>
    /// Destroys the glow, the ring and every icon this instance cached.
    /// </summary>
    public void Dispose() { if (_glow != null) UnityEngine.Object.Destroy(_glow); if (_ring != null) UnityEngine.Object.Destroy(_ring); foreach (var icon in _icons) if (icon != null) UnityEngine.Object.Destroy(icon); }
}
