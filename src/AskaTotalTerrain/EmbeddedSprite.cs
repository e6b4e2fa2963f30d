/*
 * Turns a PNG embedded in the executing assembly into a Unity sprite and keeps one sprite per file
 * name, so repeated calls for the same file reuse the first result. The resource name is the
 * assembly's name, a dot, then the file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace AskaTotalTerrain;

// Sprites are read from PNGs embedded in the mod assembly and cached by file name.
internal static class EmbeddedSprite
{
    private static readonly Dictionary<string, Sprite> Loaded = new();

    internal static Sprite Load(string fileName)
    {
        // Unity's overloaded null check is true for a destroyed object, so a cached sprite that
        // Unity has since destroyed is rebuilt rather than returned.
        if (Loaded.TryGetValue(fileName, out Sprite? cached) && cached != null)
        {
            return cached;
        }

        System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
        string resourceName = assembly.GetName().Name + "." + fileName;
        using Stream stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("the embedded image " + resourceName + " is missing");
        using MemoryStream bytes = new();
        stream.CopyTo(bytes);

        // The 2x2 size is only a starting point, because LoadImage resizes the texture to the
        // decoded PNG's own dimensions.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        if (!UnityEngine.ImageConversion.LoadImage(texture, bytes.ToArray()))
        {
            throw new InvalidOperationException("the embedded image " + resourceName + " is not a readable PNG");
        }

        // HideAndDontSave keeps the texture and sprite out of the hierarchy and away from
        // unused-asset unloading, so the cached sprite stays usable across scenes.
        texture.hideFlags = HideFlags.HideAndDontSave;
        // The rectangle covers the whole decoded texture, and the pivot sits at its centre.
        Sprite sprite = Sprite.Create(
            texture,
            new Rect(0f, 0f, texture.width, texture.height),
            new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.HideAndDontSave;
        Loaded[fileName] = sprite;
        return sprite;
    }
}
