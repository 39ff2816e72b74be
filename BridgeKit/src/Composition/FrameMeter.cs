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
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Composition;

public class FrameMeter
{
    public void Start(bool dev) => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public FrameStats Last { get; set; }
}

public class FrameStats
{
    public double Fps { get; set; }
    public double RefreshHz { get; set; }
    public double P99GapMs { get; set; }
    public double MaxGapMs { get; set; }
}
