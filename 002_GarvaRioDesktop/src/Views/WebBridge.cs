using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace GarvaRio.Desktop.Views;

/// <summary>The JS ↔ C# bridge.
/// <para>
/// The outbound channel is a string-message queue:
/// injected JS appends every outgoing message to <c>window.__mxOutbox</c> (sync)
/// unless a native <c>invokeCSharpAction</c> is available, and a UI-thread timer drains
/// it via <see cref="NativeWebView.InvokeScript"/>.</para>
/// <para>200ms, not requestAnimationFrame: rAF is throttled/paused while a window is
/// unfocused or off-screen, which would stall the outbox and flood it on refocus.</para>
/// </summary>
public sealed class WebBridge : IDisposable
{
	/// <summary>
	/// Messages go to a native invokeCSharpAction when present; if it is missing or throws, they
	/// queue in the outbox.
	/// </summary>
	public const string Script = "<script>\n(function () {\n  window.__mxOutbox = [];\n  window.mxSend = function (m) {\n    var s = (typeof m === 'string') ? m : JSON.stringify(m);\n    try {\n      if (typeof window.invokeCSharpAction === 'function') { window.invokeCSharpAction(s); return; }\n      if (window.external && typeof window.external.invokeCSharpAction === 'function') { window.external.invokeCSharpAction(s); return; }\n    } catch (e) { }\n    window.__mxOutbox.push(s);\n  };\n})();\n</script>";

	private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
	private readonly NativeWebView _web;
	private readonly Action<string> _onMessage;
	/// <summary>
	/// Ticks keep coming during the await; this skips them so reads never overlap and messages
	/// arrive in order.
	/// </summary>
	private bool _draining;

	public WebBridge(NativeWebView web, Action<string> onMessage)
	{
		_web = web;
		_onMessage = onMessage;
		UseInstalledEngine(web);

		_web.WebMessageReceived += (_, e) => _onMessage(e.Body ?? string.Empty);
		_timer.Tick += async (_, _) => await DrainAsync();
		// The timer stops in Load, so no draining happens between a new navigation and its
		// completion.
		_web.NavigationCompleted += (_, _) => _timer.Start(); // resume after each page load only
	}

	/// <summary>
	/// On Linux the web view wants WPE WebKit 2, which many distributions do not ship; WebKitGTK,
	/// which they do, is taken instead.
	/// </summary>
	public static void UseInstalledEngine(NativeWebView web) =>
		web.EnvironmentRequested += (_, e) =>
		{
			if (e is Avalonia.Platform.LinuxWpeWebViewEnvironmentRequestedEventArgs wpe)
				wpe.PreferWebKitGtkInstead = true;
		};

	public void Load(string html)
	{
		// Inject ahead of the page's own scripts via <head>.
		var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
		// With no <head>, the script is put before the whole document.
		html = head >= 0 ? html.Insert(head + "<head>".Length, Script) : Script + html;

		_timer.Stop();
		_web.NavigateToString(html, new Uri("https://app.telnotor.local/page.html"));
	}

	private async Task DrainAsync()
	{
		if (_draining)
		{
			return;
		}

		_draining = true;
		try
		{
			// splice(0) empties the queue and returns its contents in one step, so each message is
			// read once.
			var json = await _web.InvokeScript("JSON.stringify((window.__mxOutbox || []).splice(0))");
			if (string.IsNullOrEmpty(json) || json == "[]" || json == "null")
			{
				return;
			}

			// The result may itself be a JSON-encoded string. Only unwrap when it is,
			// otherwise the array is already the payload.
			if (json.StartsWith('"'))
			{
				// A wrapped result like "[\"a\"]" unwraps to ["a"].
				json = JsonSerializer.Deserialize<string>(json) ?? "[]";
			}

			foreach (var message in JsonSerializer.Deserialize<string[]>(json) ?? [])
			{
				_onMessage(message);
			}
		}
		catch (Exception ex)
		{
			Program.Log("[WebBridge] outbox read failed: " + ex.Message);
		}
		finally
		{
			_draining = false;
		}
	}

	public void Dispose() => _timer.Stop();

	/// <summary>Starts the outbox drain again after <see cref="Dispose"/>, for a page that is still loaded.</summary>
	public void Resume() => _timer.Start();
}
