/*
 * Keeps a newest-first browsing history and a per-host icon map, loaded from a JSON file at
 * construction and written back about a second after the last change. Visit records pages and
 * merges quick repeat visits. Get filters and copies entries with icons attached. Delete removes
 * entries and drops icons for hosts no longer listed.
 */
using Bridge.Host.Contracts;
using Bridge.Kit.Storage;

namespace Bridge.Host.Web;

internal sealed class History
{
	private sealed class Store
	{
		public List<HistoryEntry> Entries { get; set; } = [];
		public Dictionary<string, string> Icons { get; set; } = [];
		/// <summary>
		/// Next id to hand out; it is saved with the store, so ids keep increasing after a reload.
		/// </summary>
		public long Next { get; set; } = 1;
	}

	private const int Max = 20000;
	private readonly Store _s;
	private Timer? _save;

	private static string File => Path.Combine(Paths.Root, "history.json");

	public History()
	{
		_s = AtomicFile.Read<Store>(File);
	}

	private static string Host(string url)
	{
		// Unparsable or relative URLs give "", which callers treat as having no host.
		try { return new Uri(url).Host; } catch { return ""; }
	}

	public void Visit(string url, string title, string? favicon)
	{
		if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
		var host = Host(url);
		// The save timer writes the store under the same lock, so no change lands mid-write.
		lock (_s)
		{
			if (favicon != null && host != "")
			{
				_s.Icons[host] = favicon;
			}

			var now = DateTimeOffset.Now;
			var top = _s.Entries.Count > 0 ? _s.Entries[0] : null;
			// For example, if the same URL is visited at 10:00:00 and again at 10:00:40, the top
			// entry's title and time are updated instead of a second entry being added.
			if (top != null && top.Url == url && now - DateTimeOffset.Parse(top.Time) < TimeSpan.FromMinutes(1))
			{
				top.Title = title;
				top.Time = now.ToString("o");
			}
			else
			{
				_s.Entries.Insert(0, new HistoryEntry
				{
					Id = (_s.Next++).ToString(),
					Url = url,
					Title = title,
					Time = now.ToString("o")
				});
			}

			// Entries are newest first, so trimming from index Max drops the oldest.
			if (_s.Entries.Count > Max) _s.Entries.RemoveRange(Max, _s.Entries.Count - Max);
		}
		SaveSoon();
	}

	public string? IconFor(string url)
	{
		var host = Host(url);
		return host == "" ? null : _s.Icons.GetValueOrDefault(host);
	}

	public void Title(string url, string title)
	{
		var top = _s.Entries.FirstOrDefault();
		if (top != null && top.Url == url && top.Title != title)
		{
			top.Title = title;
			SaveSoon();
		}
	}

	public HistoryList Get(HistoryQuery q)
	{
		IEnumerable<HistoryEntry> entries = _s.Entries;
		if (!string.IsNullOrWhiteSpace(q.Text))
		{
			entries = entries.Where(e =>
				e.Title.Contains(q.Text, StringComparison.CurrentCultureIgnoreCase) ||
				e.Url.Contains(q.Text, StringComparison.OrdinalIgnoreCase));
		}

		var list = new HistoryList();
		foreach (var e in entries.Take(q.Limit ?? 300))
		{
			list.Entries.Add(new HistoryEntry
			{
				Id = e.Id,
				Url = e.Url,
				Title = e.Title,
				Time = e.Time,
				Icon = _s.Icons.GetValueOrDefault(Host(e.Url))
			});
		}

		return list;
	}

	public void Delete(HistoryDelete d)
	{
		lock (_s)
		{
			if (d.Ids is { Count: > 0 })
			{
				_s.Entries.RemoveAll(e => d.Ids.Contains(e.Id));
			}
			else if (d.Since != null)
			{
				var since = DateTimeOffset.Parse(d.Since);
				// The cutoff is inclusive: an entry stamped exactly at Since is removed.
				_s.Entries.RemoveAll(e => DateTimeOffset.Parse(e.Time) >= since);
			}
			else if (d.All == true)
			{
				_s.Entries.Clear();
			}

			var hosts = _s.Entries.Select(e => Host(e.Url)).ToHashSet();
			// The keys are copied with ToList first, because the dictionary cannot be changed
			// while it is enumerated.
			foreach (var h in _s.Icons.Keys.Where(h => !hosts.Contains(h)).ToList()) _s.Icons.Remove(h);
		}
		SaveSoon();
	}

	private void SaveSoon()
	{
		// Replacing any pending timer restarts the one-second delay, so a burst of changes
		// produces a single write.
		_save?.Dispose();
		_save = new Timer(_ =>
		{
			lock (_s) AtomicFile.Write(File, _s);
		}, null, 1000, Timeout.Infinite);
	}
}
