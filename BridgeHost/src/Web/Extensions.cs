using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bridge.Host.Contracts;
using Bridge.Host.Storage;
using Bridge.Kit;
using Bridge.Kit.Composition;
using Bridge.Kit.Glass;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;
using Bridge.Kit.Web;
using Microsoft.Web.WebView2.Core;
using Windows.UI.Composition;

namespace Bridge.Host.Web;

/// <summary>
/// Chrome extensions, loaded into the browser's own profile. Added by a Chrome Web Store page, a .crx file or an unpacked folder.
/// Their toolbar icon opens the popup in place over its own button.
/// </summary>
internal sealed class Extensions(Settings settings, Surfaces surfaces, nint hwnd, Func<CoreWebView2Profile?> profile)
{
	private static string Dir => Path.Combine(Paths.Root, "Extensions");

	private static string File => Path.Combine(Dir, "extensions.json");

	// extension id -> the folder it was loaded from
	private sealed class Store
	{
		public Dictionary<string, string> Folders { get; set; } = [];
	}

	// What the window needs for a toolbar button and what it leads to.
	private sealed record Manifest(string? Popup, string? Options, string? Icon);

	private readonly Store _store = AtomicFile.Read<Store>(File);

	// Where a link that a popup opens in a new window goes.
	public Action<string>? OpenTab { get; set; }

	// which page has already been put into a popup, so rendering it again doesn't reload it
	private readonly ConditionalWeakTable<CoreWebView2CompositionController, string> _loading = new();

	// The extensions added here, with their names, for a backup.
	internal static List<Backup.Named> Installed()
	{
		var r = new List<Backup.Named>();
		try
		{
			foreach (var (id, folder) in AtomicFile.Read<Store>(File).Folders)
			{
				// Only ones with a store id.
				if (StoreId(id) != id)
				{
					continue;
				}

				var name = id;
				try
				{
					name = Describe(folder).What;
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
				{
				}

				// Names are cut to 64 characters for the backup.
				r.Add(new() { Id = id, Name = name.Length > 64 ? name[..64] : name });
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
			Log.Warn($"extensions: listing for a backup: {ex.Message}");
		}

		return r;
	}

	// Checked but not yet approved: ticket -> (folder, when it was staged)
	private readonly Dictionary<string, (string Folder, DateTime At)> _staged = [];

	// What the toolbar button, the popup and the options page need to know from a manifest.
	private Manifest Read(string id)
	{
		if (!_store.Folders.TryGetValue(id, out var folder) || !System.IO.File.Exists(Path.Combine(folder, "manifest.json")))
		{
			return new(null, null, null);
		}

		try
		{
			using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(Path.Combine(folder, "manifest.json")));
			var m = doc.RootElement;

			string? At(params string[] path)
			{
				var e = m;
				foreach (var key in path)
				{
					if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(key, out e))
					{
						return null;
					}
				}

				return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
			}

			var pop = At("action", "default_popup") ?? At("browser_action", "default_popup");
			var options = At("options_ui", "page") ?? At("options_page");

			string? icon = null;
			if (m.TryGetProperty("icons", out var icons) && icons.ValueKind == JsonValueKind.Object)
			{
				var pick = icons.EnumerateObject()
					.Select(p => (size: int.TryParse(p.Name, out var s) ? s : 0, file: p.Value.GetString()))
					.Where(p => p.file is not null)
					// the smallest icon of at least 32 pixels, else the smallest there is
					.OrderBy(p => p.size >= 32 ? p.size : 1000 + p.size).FirstOrDefault();
				var file = pick.file is null ? null : Path.Combine(folder, pick.file.TrimStart('/'));
				// Only a PNG is turned into a data URL, because the prefix always says image/png.
				if (file is not null && System.IO.File.Exists(file) && file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
				{
					icon = "data:image/png;base64," + Convert.ToBase64String(System.IO.File.ReadAllBytes(file));
				}
			}

			return new(pop?.TrimStart('/'), options?.TrimStart('/'), icon);
		}
		catch
		{
			// An extension with no readable manifest keeps working, just without a button of its own.
			return new(null, null, null);
		}
	}

	public async Task<ExtList> List()
	{
		var r = new ExtList();
		var current = profile();
		if (current is null)
		{
			return r;
		}

		foreach (var e in await current.GetBrowserExtensionsAsync())
		{
			// Filtered by the name the browser reports.
			if (e.Name == Shields.ShieldsService.Name || e.Name.StartsWith("Microsoft "))
			{
				continue;
			}

			var manifest = Read(e.Id);
			r.Items.Add(new()
			{
				Id = e.Id, Name = e.Name, Enabled = e.IsEnabled,
				Pinned = settings.ExtensionsPinned.Contains(e.Id), Icon = manifest.Icon, Popup = manifest.Popup is not null,
				Options = manifest.Options is null ? null : $"chrome-extension://{e.Id}/{manifest.Options}"
			});
		}

		return r;
	}

	public async Task<ExtAdded> Add(ExtAdd a)
	{
		var current = profile();
		if (current is null)
		{
			return new() { Ok = false, Error = "The browser isn't ready yet. Try again in a moment." };
		}

		// The approval call imports a folder by its on-disk path, so the same bytes are the ones that were checked.
		if (a.Approve is { } ticket)
		{
			// A ticket is good once, and only while its folder is still there.
			if (!_staged.Remove(ticket, out var kept) || !Directory.Exists(kept.Folder))
			{
				return new() { Ok = false, Error = "That took too long. Add it again." };
			}

			try
			{
				var e = await current.AddBrowserExtensionAsync(kept.Folder);
				// The id is recorded only after the browser accepted the folder. That folder then
				// belongs to the extension and is deleted when the extension is removed.
				_store.Folders[e.Id] = kept.Folder;
				AtomicFile.Write(File, _store);
				Log.Info($"extension added: {e.Name} ({e.Id})");
				return new() { Ok = true, Name = e.Name };
			}
			catch (Exception ex)
			{
				Log.Warn($"extension couldn't be added: {ex.Message}");
				try
				{
					// A failed import leaves its staged folder with nothing to own it, so it goes
					// now.
					Directory.Delete(kept.Folder, true);
				}
				catch
				{
				}

				return new() { Ok = false, Error = "Couldn't add that extension. It may not work in Bridge's browser." };
			}
		}

		// Staged folders not approved within 10 minutes are dropped, together with their tickets.
		// This only runs when another add comes in.
		foreach (var (key, (path, _)) in _staged.Where(x => DateTime.Now - x.Value.At > TimeSpan.FromMinutes(10)).ToList())
		{
			_staged.Remove(key);
			try
			{
				Directory.Delete(path, true);
			}
			catch
			{
			}
		}

		// A path can come as a quoted string from "Copy as path", which the dialog doesn't strip.
		var src = a.Source.Trim().Trim('"');
		if (Directory.Exists(src) || System.IO.File.Exists(src))
		{
			// One spelling of a folder, so trailing separators and relative parts don't count as different ones.
			src = Path.TrimEndingDirectorySeparator(Path.GetFullPath(src));
		}

		// Each check gets a new folder: "x", then the time down to the second, then four hex
		// characters. Two adds in the same second still don't share one.
		var folder = Path.Combine(Dir, "x" + DateTime.Now.ToString("yyMMddHHmmss") + Guid.NewGuid().ToString("N")[..4]);
		try
		{
			if (Directory.Exists(src))
			{
				CopyDir(src, folder);
			}
			else if (System.IO.File.Exists(src))
			{
				Unpack(await System.IO.File.ReadAllBytesAsync(src), folder, null);
			}
			else
			{
				var id = StoreId(src);
				if (id is not null)
				{
					// The store is asked for the package with the browser's major version, so it
					// serves a build meant for this browser.
					var ver = WebHost.Env.BrowserVersionString.Split('.')[0];
					using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
					var url =
						$"https://clients2.google.com/service/update2/crx?response=redirect&prodversion={ver}.0&acceptformat=crx3&x=id%3D{id}%26uc";
					// The expected id is passed so that a package whose key hashes to a different
					// id is refused with InvalidDataException.
					Unpack(await http.GetByteArrayAsync(url), folder, id);
				}
				else
				{
					return new() { Ok = false, Error = "That isn't a Chrome Web Store link, a .crx file or an extension folder" };
				}
			}

			// Nothing is loaded yet. The caller gets a ticket and the plain-words list to show,
			// and the folder waits in _staged until it is approved.
			var (what, things) = Describe(folder);
			var next = Guid.NewGuid().ToString("N");
			_staged[next] = (folder, DateTime.Now);
			return new() { Ok = true, Name = what, Approve = next, Permissions = things };
		}
		catch (Exception ex)
		{
			Log.Warn($"extension couldn't be checked: {ex.Message}");
			try
			{
				// A failure before the folder was created leaves nothing to delete.
				if (Directory.Exists(folder))
				{
					Directory.Delete(folder, true);
				}
			}
			catch
			{
			}

			return new()
			{
				Ok = false,
				Error = ex is InvalidDataException
					? "That extension isn't signed properly, so it wasn't added."
					: "Couldn't add that extension. Check the link or ID and try again."
			};
		}
	}

	// What an extension asks for in its manifest, in plain words.
	internal static (string What, List<string> Things) Describe(string folder)
	{
		using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(Path.Combine(folder, "manifest.json")));
		var m = doc.RootElement;
		IEnumerable<string> Strings(string key)
		{
			return m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array
				? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)
				: [];
		}

		var what = m.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "This extension";
		// A localized name that isn't resolved would show as its raw key, so it falls back to the
		// generic wording.
		if (what.StartsWith("__MSG_"))
		{
			what = "This extension";
		}

		var things = new List<string>();
		var perms = Strings("permissions").Concat(Strings("optional_permissions")).ToHashSet();
		// Host patterns are sometimes listed among permissions, so those are counted as hosts here
		// and left out of the named list below.
		var hosts = Strings("host_permissions").Concat(perms.Where(p => p.Contains("://") || p == "<all_urls>")).ToList();
		if (m.TryGetProperty("content_scripts", out var cs) && cs.ValueKind == JsonValueKind.Array)
		{
			foreach (var c in cs.EnumerateArray())
			{
				if (c.TryGetProperty("matches", out var mm) && mm.ValueKind == JsonValueKind.Array)
				{
					// A match that isn't a string becomes an empty string. It adds to the host
					// count, but it can't match a wildcard.
					hosts.AddRange(mm.EnumerateArray().Select(x => x.GetString() ?? ""));
				}
			}
		}

		if (hosts.Any(s => s is "<all_urls>" or "*://*/*" or "http://*/*" or "https://*/*"))
		{
			things.Add("Read and change everything on every website");
		}
		else if (hosts.Count > 0)
		{
			things.Add("Read and change what you see on " + string.Join(", ", hosts.Select(s => s.Split("://").Last().Split('/')[0].Replace("*.", ""))
					.Distinct().Take(4)));
		}

		Dictionary<string, string> named = new()
		{
			["tabs"] = "See the addresses of your tabs",
			["history"] = "Read and change your browsing history",
			["bookmarks"] = "Read and change your bookmarks",
			["cookies"] = "Read and change sites' cookies",
			["downloads"] = "Manage your downloads",
			["clipboardRead"] = "Read what you copy",
			["clipboardWrite"] = "Change what you copy",
			["nativeMessaging"] = "Talk to programs on this PC",
			["webRequest"] = "See and change what pages load",
			["declarativeNetRequest"] = "Block or change what pages load",
			["proxy"] = "Send your browsing through another server",
			["management"] = "Manage your other extensions",
			["privacy"] = "Change privacy settings",
			["geolocation"] = "Know where you are",
			["notifications"] = "Show notifications",
			["debugger"] = "Take full control of pages",
			["scripting"] = "Run its own code on pages",
			["storage"] = "Store its own data",
		};
		foreach (var p in perms.Where(p => !p.Contains("://") && p != "<all_urls>").OrderBy(p => p))
		{
			// A permission with no plain wording is shown by its own name.
			things.Add(named.GetValueOrDefault(p, p));
		}

		if (things.Count == 0)
		{
			things.Add("Nothing beyond its own button and pages");
		}

		return (what, things);
	}

	// A Chrome Web Store id: 32 letters a-p, on its own or as a part of a link.
	private static string? StoreId(string s)
	{
		// The 32 letters must stand alone or sit between "/" and one of "/", "?" or "#", so a
		// longer run of a-p letters is not taken as an id.
		var m = Regex.Match(s, @"(?:^|/)([a-p]{32})(?:[/?#]|$)");
		return m.Success ? m.Groups[1].Value : null;
	}

	// A .crx package, checked before anything in it is extracted.
	internal static void Unpack(byte[] crx, string folder, string? expectedId)
	{
		// The id is whatever its own signing key hashes to, never whatever it says about itself.
		var (id, zip) = Crx.Verify(crx);
		// The id comes from the package's signing key, so a store package that answers for another
		// id is refused before anything is extracted.
		if (expectedId is not null && id != expectedId)
		{
			throw new InvalidDataException($"asked for {expectedId}, the package is {id}");
		}

		using var z = new ZipArchive(new MemoryStream(zip));
		z.ExtractToDirectory(folder);
	}

	private static void CopyDir(string from, string to)
	{
		foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
		{
			Directory.CreateDirectory(d.Replace(from, to));
		}

		// The top folder is created separately, because GetDirectories leaves it out. This also
		// covers a source with no subfolders.
		Directory.CreateDirectory(to);
		foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
		{
			System.IO.File.Copy(file, file.Replace(from, to), true);
		}
	}

	public async Task<ExtList> Set(ExtSet s)
	{
		var current = profile();
		if (current is not null)
		{
			foreach (var e in await current.GetBrowserExtensionsAsync())
			{
				if (e.Id != s.Id)
				{
					continue;
				}

				if (s.Enabled is { } on)
				{
					await e.EnableAsync(on);
				}

				// Removing also drops the stored folder and the pin, so a later add with the same
				// id starts fresh.
				if (s.Remove == true)
				{
					await e.RemoveAsync();
					if (_store.Folders.Remove(s.Id, out var folder))
					{
						try
						{
							Directory.Delete(folder, true);
						}
						catch
						{
						}

						AtomicFile.Write(File, _store);
					}

					settings.ExtensionsPinned.Remove(s.Id);
				}
				break;
			}
		}

		// Pinning is handled even when the browser isn't ready or the extension wasn't found.
		// Removing first means the id is never listed twice.
		if (s.Pinned is { } p)
		{
			settings.ExtensionsPinned.Remove(s.Id);
			if (p)
			{
				settings.ExtensionsPinned.Add(s.Id);
			}
		}

		settings.Save();
		return await List();
	}

	// --- Popups ---------
	// The popup in place over its own button, zoomed to fit it.
	// A request without an id or a place closes it, and false means it couldn't be shown.

	public async Task<object> Popup(ExtPopup p)
	{
		// A request with no id or no place is the close request, and closing always succeeds.
		if (p.Id is null || p.Rect is null)
		{
			surfaces.Unembed(p.Surface);
			return new Ack { Ok = true };
		}

		var popup = Read(p.Id).Popup;
		if (popup is null)
		{
			return new Ack { Ok = false };
		}

		var url = $"chrome-extension://{p.Id}/{popup}";
		var v = await surfaces.EmbedAsync(p.Surface, p.Rect, async visual =>
		{
			// The popup belongs to the one profile the extension is installed in, named "Default".
			var options = WebHost.Env.CreateCoreWebView2ControllerOptions();
			options.ProfileName = "Default";
			var c = await WebHost.Env.CreateCoreWebView2CompositionControllerAsync(hwnd, options);
			// White while the page loads, or it shows a black square and then pops in once the extension has styled it.
			c.DefaultBackgroundColor = System.Drawing.Color.White;
			// Scale is left to the surface that hosts the popup, so a monitor change doesn't
			// rescale it on its own.
			c.ShouldDetectMonitorScaleChanges = false;
			c.RootVisualTarget = Native.AsComObject(visual);
			c.CoreWebView2.Settings.IsStatusBarEnabled = false;
			c.CoreWebView2.Settings.AreDevToolsEnabled = false;
			c.CoreWebView2.NewWindowRequested += (_, a) =>
			{
				// Links that would open a window go to a tab instead. When nothing handles them,
				// they are dropped.
				a.Handled = true;
				OpenTab?.Invoke(a.Uri);
			};
			c.CoreWebView2.DOMContentLoaded += async (_, _) =>
			{
				// A popup that renders wider than its own panel shows its edge clipped.
				// The page can still grow after it has loaded, so this looks several times.
				for (var attempt = 0; attempt < 6; attempt++)
				{
					await Task.Delay(150);
					// the widest of the page and its elements, since absolutely positioned ones don't count in scrollWidth
					if (double.TryParse(await c.CoreWebView2.ExecuteScriptAsync(
							    "Math.max(document.documentElement.scrollWidth, ...[...document.querySelectorAll('body *')].slice(0, 400).map(e => e.getBoundingClientRect().right)) * devicePixelRatio / " +
							    c.RasterizationScale.ToString(System.Globalization.CultureInfo.InvariantCulture)),
						    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var content) && content > 0)
					{
						var view = c.Bounds.Width / c.RasterizationScale;
						// The page width is divided by the current zoom to get its unzoomed width,
						// so the new zoom fits it to the panel. For example, a 300-wide panel with
						// content 400 wide at zoom 1 gives 0.75. The zoom is clamped to between
						// 0.6 and 1, so a popup is only ever shrunk, and never below 60%.
						var zoom = Math.Max(0.6, Math.Min(1, view / (content / c.ZoomFactor)));
						// Changes under 1% are skipped, so a page that is already close to fitting
						// doesn't keep re-laying itself out on each of the six checks.
						if (Math.Abs(zoom - c.ZoomFactor) > 0.01)
						{
							c.ZoomFactor = zoom;
						}
					}
				}
			};
			return c;
		}, false, 12);
		if (v is null)
		{
			return new Ack { Ok = false };
		}

		// The popup page is only navigated when this view shows a different one, so moving or
		// redrawing it doesn't reload the extension's page.
		if (!_loading.TryGetValue(v.View, out var loading) || loading != url)
		{
			_loading.AddOrUpdate(v.View, url);
			v.View.CoreWebView2.Navigate(url);
		}

		v.View.IsVisible = true;
		return new Ack { Ok = true };
	}
}
