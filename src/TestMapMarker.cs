/*
 * Draws a red dot on the game map's overlay that follows a chosen transform, and blocks the local
 * player's break-free action while a web lock is active. TestMapMarker clones the map's
 * custom-object template whenever its icon is missing or the Map instance changes, strips the
 * template's MapCustomEntity, and repositions the clone every LateUpdate. The dot sprite is built
 * once and shared by all markers. The Harmony prefix lets BreakFree run for every other avatar.
 */
using HarmonyLib;
using UnityEngine;

namespace MonsterLure;

internal enum AuraQuality
{
    Basse,
    Moyenne,
    Haute,
    Ultra
}

internal sealed class TestMapMarker : MonoBehaviour
{
    private static Sprite _dot;
    private GameObject _mapIcon;
    private Map _map;

    internal static GameObject Attach(Transform target, string label)
    {
        GameObject root = new(label);
        root.transform.SetParent(target, false);
        root.AddComponent<TestMapMarker>();
        return root;
    }

    private void LateUpdate()
    {
        Map map = Map.Instance;
        if (map == null || !map.Active || map.OverLayerParent == null ||
            map.CustomObject == null)
            return;
        // Rebuild when the icon was destroyed or a different Map instance appears, so the stale
        // clone under the old overlay is removed first.
        if (_mapIcon == null || _map != map)
        {
            if (_mapIcon != null)
                Destroy(_mapIcon);
            _map = map;
            _mapIcon = UnityEngine.Object.Instantiate(map.CustomObject,
                map.OverLayerParent);
            _mapIcon.name = "MonsterLure test marker: " + gameObject.name;
            MapCustomEntity custom = _mapIcon.GetComponent<MapCustomEntity>();
            if (custom != null)
            {
                // Destroy only takes effect at the end of the frame, so the copied behaviour is
                // stopped and disabled first to keep it from touching the icon meanwhile.
                custom.StopAllCoroutines();
                custom.enabled = false;
                Destroy(custom);
            }
            SpriteRenderer renderer =
                _mapIcon.GetComponentInChildren<SpriteRenderer>(true);
            if (renderer != null)
            {
                renderer.gameObject.SetActive(true);
                renderer.enabled = true;
                renderer.sprite = GetDot();
                renderer.color = new Color(1f, 0.12f, 0.12f);
                renderer.maskInteraction = SpriteMaskInteraction.None;
                // short.MaxValue (32767) is the highest sorting order Unity accepts, which draws
                // the dot above the other overlay sprites.
                renderer.sortingOrder = short.MaxValue;
            }
            _mapIcon.SetActive(true);
            MonsterLure.Logger.LogInfo(
                "MonsterLure: repere de test permanent cree pour " +
                gameObject.name);
        }
        // Runs every frame so the icon keeps tracking the target after the map has been rebuilt.
        map.CustomPositionSet(_mapIcon.transform, transform);
    }

    private void OnDisable()
    {
        if (_mapIcon != null)
            Destroy(_mapIcon);
        // Clearing the reference makes the next LateUpdate after re-enabling create a fresh icon.
        _mapIcon = null;
    }

    private static Sprite GetDot()
    {
        if (_dot != null)
            return _dot;
        Texture2D texture = new(16, 16, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Bilinear;
        Color32[] pixels = new Color32[16 * 16];
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                float dx = x - 7.5f;
                float dy = y - 7.5f;
                // 30.25 is 5.5 squared, so only pixels within radius 5.5 of the centre (7.5, 7.5)
                // are set. For example, (2, 7) gives 30.25 + 0.25 = 30.5 and stays transparent.
                // White lets renderer.color tint the dot red.
                if (dx * dx + dy * dy <= 30.25f)
                    pixels[y * 16 + x] = new Color32(255, 255, 255, 255);
            }
        }
        texture.SetPixels32(pixels);
        // Uploads the texture without mipmaps and marks it non-readable, which drops the CPU-side
        // pixel copy.
        texture.Apply(false, true);
        _dot = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f),
            new Vector2(0.5f, 0.5f));
        return _dot;
    }
}

internal enum RainbowChestState
{
    Waiting,
    Lost,
    Pending,
    Created,
    Absent
}

/// <summary>Aura indices named in code, matching TeamAuras.Names.</summary>
internal enum AuraKind
{
    Arcenciel = 15
}

[HarmonyPatch(typeof(PlayerTumble), "BreakFree")]
internal static class WebBreakFreePatch
{
    private static bool Prefix(PlayerTumble __instance)
    {
        // Returning false skips the original BreakFree, but only for the local avatar and only
        // while the web lock is set.
        return !ClientWebStatus.Locked ||
               __instance.playerAvatar != PlayerAvatar.instance;
    }
}
