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
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;
using Bridge.Host;
using Bridge.Host.Contracts;
using Bridge.Host.Storage;
using Bridge.Host.Web;
using Bridge.Host.Input;
using Bridge.Host.Desktop;
using Bridge.Host.Web.Shields;
using Bridge.Host.SystemInfo;
using Bridge.Host.Packages;

namespace Bridge.Mode;

internal static class BridgeMode
{
    public static string BridgeName { get; set; }
    public static bool IsOn => throw new NotImplementedException();
    public static bool Active => throw new NotImplementedException();
    public static bool Recorded => throw new NotImplementedException();
    public static bool ExitedToDesktop => throw new NotImplementedException();
    public static int RunWatchdog(int bridgePid) => throw new NotImplementedException();
    public static void Watchdog() => throw new NotImplementedException();
    public static void Returning() => throw new NotImplementedException();
    public static void Start(nint hwnd) => throw new NotImplementedException();
    public static void TaskbarBack() => throw new NotImplementedException();
    public static void BackToDesktop(string reason) => throw new NotImplementedException();
    public static void ExitToDesktop() => throw new NotImplementedException();
    public static void StartScreenShowing(bool on) => throw new NotImplementedException();
    public static void TurnOff() => throw new NotImplementedException();
    public static void Updating(bool on) => throw new NotImplementedException();
}
