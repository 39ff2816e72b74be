using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Windows.UI.Composition;
using System.Numerics;
using System.Collections.Concurrent;
using System.Reflection;
using Windows.System;
using Bridge.Kit;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Web;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Wallpaper;

public class WallpaperLayer
{
    public WallpaperLayer(Compositor compositor, ContainerVisual visual) { throw new NotImplementedException(); }
    public nint Hwnd { get; set; }
    public float Scale { get; set; }
    public static string Pick(IWallpaperSettings settings) => throw new NotImplementedException();
    public string Source { get; set; }
    public string? HeroPath { get; set; }
    public bool VideoLost { get; set; }
    public void Show(string path, int width, int height, int dimming, bool fade = false, double speed = 1) => throw new NotImplementedException();
    public void SetScale(float scale) => throw new NotImplementedException();
    public void SetDimming(int dimming) => throw new NotImplementedException();
    public void SetSpeed(double speed) => throw new NotImplementedException();
    public void Drift(bool on, int width, int height) => throw new NotImplementedException();
    public void SetHero(string? path, bool cover, int width, int height) => throw new NotImplementedException();
    public void Pause(bool paused) => throw new NotImplementedException();
    public void Resize(int width, int height) => throw new NotImplementedException();
}
