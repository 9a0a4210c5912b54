using System;
using System.Threading;
using System.Threading.Tasks;
using Lanratra.VPN.Services;
using Microsoft.AspNet.SignalR.Client;

namespace Lanratra.VPN.Services
{
	/// <summary>
	/// Wraps a SignalR hub connection so calls report failure as false or default instead of
	/// throwing, and cancels in-flight calls when the link drops.
	/// </summary>
	public sealed class HubSafeClient : IDisposable
	{
		private readonly HubConnection _conn;
		private readonly IHubProxy _hub;
		private bool _disposed;
		private readonly object _lock = new();

		// Cancellation sources for pending operations that should be aborted on disconnect
		private CancellationTokenSource _pending = new();

		public event Action<string> LogMessage;
		public event Action<bool, bool> BackendStatusChanged; // isAvailable, isReconnecting

		public HubSafeClient(string url, string hubName = "VpnHub")
		{
			_conn = new HubConnection(url);
			_hub = _conn.CreateHubProxy(hubName);

			// Wire connection lifecycle events
			_conn.Reconnecting += OnReconnecting;
			_conn.Reconnected += OnReconnected;
			_conn.Closed += OnClosed;
			_conn.Error += OnError;

			// Global task exception handler for extra safety
			TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
		}

		public HubSafeClient(HubConnection connection, string hubName = "VpnHub")
		{
			_conn = connection ?? throw new ArgumentNullException(nameof(connection));
			_hub = _conn.CreateHubProxy(hubName);

			// Wire connection lifecycle events
			_conn.Reconnecting += OnReconnecting;
			_conn.Reconnected += OnReconnected;
			_conn.Closed += OnClosed;
			_conn.Error += OnError;

			// Global task exception handler for extra safety
			TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
		}

		public ConnectionState State => _conn?.State ?? ConnectionState.Disconnected;

		public async Task StartAsync(CancellationToken ct = default)
		{
			lock (_lock)
			{
				if (_disposed)
					throw new ObjectDisposedException(nameof(HubSafeClient));
			}

			// Avoid double-start errors
			if (_conn.State != ConnectionState.Disconnected)
			{
				try
				{
					_conn.Stop();
				}
				catch { }
			}

			// Start the hub connection
			await _conn.Start().ConfigureAwait(false);
		}

		/// <summary>
		/// Returns false on disposal, cancellation, timeout or a hub error; only hub errors are
		/// logged. The timeout only starts once the connection is up, and waiting for it has no
		/// limit other than ct.
		/// </summary>
		public async Task<bool> InvokeSafeAsync(string method, object[] args = null, int timeoutMs = 10000, CancellationToken ct = default)
		{
			lock (_lock)
			{
				if (_disposed)
					return false;
			}

			// Wait for connection to be ready before invoking
			while (_conn.State != ConnectionState.Connected)
			{
				if (_disposed || ct.IsCancellationRequested)
					return false;

				// Wait a bit before checking again
				try
				{
					await Task.Delay(200, _pending.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					return false;
				}
			}

			using var cts = CancellationTokenSource.CreateLinkedTokenSource(_pending.Token, ct);
			// Example: with timeoutMs 10000, the linked token fires after 10 s even if the hub
			// never answers.
			cts.CancelAfter(timeoutMs);

			try
			{
				await _hub.Invoke(method, args ?? Array.Empty<object>())
					.WithCancellation(cts.Token)
					.ConfigureAwait(false);
				return true;
			}
			catch (OperationCanceledException)
			{
				// Request cancelled/timeout/disconnected
				// Silently return false without logging to avoid spam
				return false;
			}
			catch (Exception ex)
			{
				LogMessage?.Invoke($"Invoke {method} failed: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// Same contract as the non-generic overload, but failure gives default(T), so a caller
		/// cannot tell a failure from a real default result.
		/// </summary>
		public async Task<T> InvokeSafeAsync<T>(string method, object[] args = null, int timeoutMs = 10000, CancellationToken ct = default)
		{
			lock (_lock)
			{
				if (_disposed)
					return default;
			}

			// Wait for connection to be ready before invoking
			while (_conn.State != ConnectionState.Connected)
			{
				if (_disposed || ct.IsCancellationRequested)
					return default;

				// Wait a bit before checking again
				try
				{
					await Task.Delay(200, _pending.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					return default;
				}
			}

			using var cts = CancellationTokenSource.CreateLinkedTokenSource(_pending.Token, ct);
			cts.CancelAfter(timeoutMs);

			try
			{
				return await _hub.Invoke<T>(method, args ?? Array.Empty<object>())
					.WithCancellation(cts.Token)
					.ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				// Request cancelled/timeout/disconnected
				// Silently return default without logging to avoid spam
				return default;
			}
			catch (Exception ex)
			{
				LogMessage?.Invoke($"Invoke {method} failed: {ex.Message}");
				return default;
			}
		}

		/// <summary>
		/// Handlers registered before StartAsync apply to the whole connection; calls after
		/// disposal are ignored.
		/// </summary>
		public void On(string eventName, Action callback)
		{
			if (_disposed)
				return;

			_hub.On(eventName, callback);
		}

		public void On<T>(string eventName, Action<T> callback)
		{
			if (_disposed)
				return;

			_hub.On(eventName, callback);
		}

		public async Task StopAsync()
		{
			if (_disposed)
				return;

			try
			{
				_conn.Stop();
			}
			catch { }
		}

		private void OnReconnecting()
		{
			LogMessage?.Invoke("SignalR: Reconnecting...");

			// Cancel pending operations and create a fresh CTS for new ones
			try
			{
				// Cancel before Dispose so waiting calls see the cancellation, then give later
				// calls a fresh source.
				_pending?.Cancel();
				_pending?.Dispose();
				_pending = new CancellationTokenSource();
			}
			catch { }

			BackendStatusChanged?.Invoke(false, true);
		}

		private void OnReconnected()
		{
			LogMessage?.Invoke("SignalR: Reconnected");
			BackendStatusChanged?.Invoke(true, false);
		}

		private void OnClosed()
		{
			LogMessage?.Invoke("SignalR: Connection closed");

			// Cancel pending operations on close
			try
			{
				// Cancel, then give calls made after a restart a fresh source.
				_pending?.Cancel();
				_pending = new CancellationTokenSource();
			}
			catch { }

			BackendStatusChanged?.Invoke(false, false);
		}

		private void OnError(Exception error)
		{
			LogMessage?.Invoke($"SignalR: Connection error - {error?.Message}");

			// Cancel pending operations on error
			try
			{
				_pending?.Cancel();
				_pending = new CancellationTokenSource();
			}
			catch { }
		}

		private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
		{
			LogMessage?.Invoke($"SignalR: Unobserved task exception - {e?.Exception?.GetBaseException()?.Message}");
			e?.SetObserved();
		}

		public void Dispose()
		{
			lock (_lock)
			{
				if (_disposed)
					return;
				// The flag is set under the lock so a second Dispose returns early and does no
				// cleanup twice.
				_disposed = true;
			}

			try
			{
				_pending?.Cancel();
				_pending?.Dispose();

				// Unhooks the global handler added in the constructor; without this the instance
				// is kept alive by a static event.
				TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;

				_conn?.Stop();
				_conn?.Dispose();
			}
			catch { }
		}
	}
}
