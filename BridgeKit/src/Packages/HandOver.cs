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
using Bridge.Kit.Storage;
using Bridge.Kit.Theming;
using Bridge.Kit.Web;
using Bridge.Kit.Wallpaper;
using Bridge.Kit.Glass;
using Bridge.Kit.Composition;
using Bridge.Kit.Input;
using Bridge.Kit.Services;

namespace Bridge.Kit.Packages;

public static class HandOver
{
    public static void NudgeRunning(string packageId) => throw new NotImplementedException();

    public class Host
    {
        public Host(Func<string, string?> exeOf, Func<HandOver.Request, HandOver.Answer> asked, bool dev) { throw new NotImplementedException(); }
        public void Start() => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }

    public class Request
    {
        public string Id { get; set; } = "";
        public int Pid { get; set; }
        public IReadOnlyList<string> Args { get; set; }
    }

    public enum Answer
    {
        Declined,
        Linked,
        Attaching,
    }
}
