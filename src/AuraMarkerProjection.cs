/*
 * Turns a world point into IMGUI coordinates for a marker, and finds the centre, in a target's
 * local space, of its enabled mesh and skinned-mesh renderers. TryProject goes from world to
 * viewport to normalized screen, then either through the main RawImage that shows this camera's
 * render texture or straight to screen pixels, and finally flips y for GUI space. It returns false
 * when the point cannot appear on screen.
 */
using UnityEngine; using System; using System.Collections.Generic;
namespace MonsterLure;
/// <summary>Projette des points du monde 3D vers les coordonnées GUI de l'écran, en tenant compte de l'image rendue hors écran.</summary>
internal static class AuraMarkerProjection
{
    internal static bool TryProject(Camera camera, Vector3 world, out Vector2 gui)
    {
        gui = default; var viewport = camera.WorldToViewportPoint(world);
        // Points behind or too close to the camera, or outside its view, get no marker.
        if (viewport.z <= camera.nearClipPlane || viewport.x < 0 || viewport.x > 1 || viewport.y < 0 || viewport.y > 1) return false;
        var camRect = camera.rect;
        var screen = new Vector2(camRect.x + viewport.x * camRect.width, camRect.y + viewport.y * camRect.height);
        var main = RenderTextureMain.instance != null ? RenderTextureMain.instance.GetComponent<UnityEngine.UI.RawImage>() : null;
        Vector2 pixel;
        if (main != null && main.isActiveAndEnabled && camera.targetTexture != null && main.texture == camera.targetTexture)
        {
            // Le jeu applique uvRect avant d'afficher l'image : on ramène le point dans cette fenêtre.
            var uv = main.uvRect;
            if (Mathf.Abs(uv.width) < .0001f || Mathf.Abs(uv.height) < .0001f) return false;
            // Undoes the uvRect crop: with uvRect (.25, 0, .5, 1), screen x .5 gives u = .5, while
            // x .2 gives u = -.1 and is rejected.
            var u = (screen.x - uv.x) / uv.width; var v = (screen.y - uv.y) / uv.height;
            if (u < 0 || u > 1 || v < 0 || v > 1) return false;
            var rect = main.rectTransform.rect;
            var worldPoint = main.rectTransform.TransformPoint(new Vector3(rect.x + u * rect.width, rect.y + v * rect.height, 0));
            var canvas = main.canvas;
            // Overlay canvases need a null camera for WorldToScreenPoint; other render modes use
            // the canvas camera.
            var canvasCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            pixel = RectTransformUtility.WorldToScreenPoint(canvasCamera, worldPoint);
        }
        else pixel = new Vector2(screen.x * Screen.width, screen.y * Screen.height);
        // IMGUI measures y from the top, screen space from the bottom.
        gui = new Vector2(pixel.x, Screen.height - pixel.y);
        return gui.x >= 0 && gui.x <= Screen.width && gui.y >= 0 && gui.y <= Screen.height;
    }

    internal static Vector3 FindLocalCenter(Transform target)
    {
        var bounds = default(Bounds);
        var found = false;
        foreach (var renderer in target.GetComponentsInChildren<Renderer>()) if ((renderer is MeshRenderer || renderer is SkinnedMeshRenderer) && renderer.enabled)
        {
            var local = renderer.localBounds;
            for (var cornerIndex = 0; cornerIndex < 8; cornerIndex++) {
                // Bits 0, 1 and 2 pick the sign on x, y and z; cornerIndex = 5 gives (+x, -y, +z).
                var corner = local.center + Vector3.Scale(local.extents, new Vector3((cornerIndex & 1) != 0 ? 1 : -1, (cornerIndex & 2) != 0 ? 1 : -1, (cornerIndex & 4) != 0 ? 1 : -1));
                var point = target.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                // Starting from the first corner instead of default Bounds keeps the origin from
                // being swept in; with no matching renderer the result is Vector3.zero.
                if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; } else bounds.Encapsulate(point);
            }
        }
        return found ? bounds.center : Vector3.zero;
    }
}
