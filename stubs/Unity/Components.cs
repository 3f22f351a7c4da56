// Stand-in for the Unity engine: components and assets that only have an effect on a screen or a speaker
// (canvas, camera, audio, materials, render textures, atlases). They keep the values set on them and do
// nothing else; an AudioSource keeps its playing state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Canvas walks up the transform parents to find its topmost Canvas, and AudioSource reports
    /// playing only after Play with a clip set and while not paused.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public bool overrideSorting;
        public int sortingOrder;
        public Camera worldCamera;
        public bool isRootCanvas { get { return transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null; } }
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent) { Canvas c = t.gameObject.GetComponent<Canvas>(); if (c != null) root = c; }
                return root;
            }
        }
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This stub always gives null, unlike Unity, which gives the first enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main { get { return null; } }
        public int cullingMask = -1;
        public float depth;
        public float orthographicSize = 5f;
        public RenderTexture targetTexture;
        /// <summary>
        /// These are fixed at 720 by 1280 in this stub, whereas Unity reports the camera's real
        /// pixel size.
        /// </summary>
        public int pixelWidth { get { return 720; } }
        public int pixelHeight { get { return 1280; } }
        public void Render() { }
        /// <summary>
        /// This stub only divides x and y by those fixed sizes and ignores the camera's position
        /// and projection, which Unity applies.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position) { return new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z); }
    }

    public class AudioClip : Object
    {
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        public float pitch = 1f;
        bool playing, paused;
        public bool isPlaying { get { return playing && !paused; } }
        public void Play() { playing = clip != null; paused = false; }
        public void Stop() { playing = false; paused = false; }
        public void Pause() { paused = true; }
        public void UnPause() { paused = false; }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class Material : Object
    {
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void SetColor(int nameID, Color value) { values[nameID] = value; }
        public void SetFloat(int nameID, float value) { values[nameID] = value; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public void Release() { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return new RenderTexture(width, height, depthBuffer); }
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public RequireComponent(Type requiredComponent) { } }
}

namespace UnityEngine.U2D
{
    /// <summary>A blank atlas: it holds no sprites, so GetSprite finds none.</summary>
    public class SpriteAtlas : Object
    {
        public int spriteCount { get { return 0; } }
        public Sprite GetSprite(string name) { return null; }
        public int GetSprites(Sprite[] sprites) { return 0; }
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float meanLine { get; set; }
        public float pointSize { get; set; }
        public float scale { get; set; }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    // Named by a using in the scripts; nothing from it is used, so it holds nothing of use.
    internal static class Namespace { }
}
